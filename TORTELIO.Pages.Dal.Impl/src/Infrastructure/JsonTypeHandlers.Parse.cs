using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

internal static partial class JsonTypeHandlers
{
	sealed partial class Handler<T>
	{
		// jsonb and json columns arrive as text; SQL NULL stays null.
		public override T? Parse (object value)
			=> value is null or DBNull ? null : value as T ?? Json.PagesJson.Parse (value.ToString ()) as T;
	}
}
