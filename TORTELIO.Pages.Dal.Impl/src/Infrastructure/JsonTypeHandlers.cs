/*
 * Registers Dapper type handlers for JObject, JArray and JToken, writing each value as jsonb text
 * through Json.PagesJson.Write and a null as DBNull. The lock and flag turn repeated Register
 * calls into no-ops.
 */
using System.Data;
using Dapper;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

internal static partial class JsonTypeHandlers
{
	static readonly object Sync = new ();
	static bool _registered;

	sealed partial class Handler<T> : SqlMapper.TypeHandler<T> where T : JToken
	{
		public override void SetValue (IDbDataParameter parameter, T? value)
		{
			ArgumentNullException.ThrowIfNull (parameter);
			parameter.Value = value is null ? DBNull.Value : Json.PagesJson.Write (value);
			if (parameter is Npgsql.NpgsqlParameter npgsql) {
				// Types the Npgsql parameter as jsonb instead of leaving it inferred from the
				// string value.
				npgsql.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Jsonb;
			}
		}
	}

	public static void Register ()
	{
		lock (Sync) {
			if (_registered) {
				return;
			}

			SqlMapper.AddTypeHandler (new Handler<JObject> ());
			SqlMapper.AddTypeHandler (new Handler<JArray> ());
			SqlMapper.AddTypeHandler (new Handler<JToken> ());
			_registered = true;
		}
	}
}
