/*
 * Manages per-user event categories in the EventCategories table. Rows with a null UserId act as
 * templates: Copy reads them through GetPatterns and saves each one again for a given user. Save
 * requires a UserId, inserts when Id is zero, and otherwise updates only the row owned by that
 * user. Reads and Delete are likewise limited to the owner. Delete also resets the category on
 * events and customizations before removing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public sealed class EventCategoryRepository : RepositoryBase, IEventCategoryRepository
	{
		public EventCategoryRepository(IConnectionProvider connectionProvider):
			base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public EventCategory Save(EventCategory data)
		{
			// This throws before any connection is opened.
			if (!data.UserId.HasValue)
				throw new ArgumentException ("Category must have userId");

			// The insert is skipped when a row with this Id already exists. Because it only runs
			// when Id is zero, the check is against a row with Id 0.
			const string query = @"INSERT INTO public.""EventCategories""
							   (""Name""
						       ,""IconId""
							   ,""Order"", ""Color"",""CustomerId"",""UserId"")
						 SELECT
							    :Name
							   ,:IconId
							   ,:Order,:Color,:CustomerId,:userId WHERE NOT EXISTS(SELECT c.""Id"" FROM public.""EventCategories"" as c WHERE c.""Id""=:Id )  RETURNING ""Id"";";
			var param = new {
				data.Id,
				data.Name,
				data.Color,
				data.Order,
				data.IconId,
				data.CustomerId,
				data.UserId
			};

			using(var cnn=GetConnection())
			{
				if(data.Id==0)
				{
					// The new key comes from RETURNING "Id".
					data.Id =cnn.ExecuteScalar<int>(query,param, commandType:CommandType.Text);
					return data;
				}
				// UserId appears only in the WHERE clause, so ownership never changes. When the id
				// belongs to another user no row is updated, but data is still returned as passed
				// in.
				const string updateQuery = @"UPDATE public.""EventCategories""
									  SET ""Name""=:Name, ""Color""=:Color, ""Order""=:Order, ""IconId""=:IconId, ""CustomerId""=:CustomerId
									  WHERE ""Id""=:Id AND ""UserId""=:userId;";

				cnn.Execute (updateQuery, param, commandType: CommandType.Text);
			}
			return data;
		}

		public List<EventCategory> Get(long userId)
		{
			// Rows are returned in ascending Id order.
			const string query = @"SELECT ""Id"", ""Name"", ""Color"", ""Order"", ""IconId"", ""Timestamp"", ""CustomerId"", ""UserId""
								FROM public.""EventCategories""
								WHERE ""UserId""=:userId
								ORDER BY ""Id""";
			var param = new { userId };

			using(var cnn=GetConnection())
			{
				return cnn.Query<EventCategory>(query, param, commandType:CommandType.Text).ToList();
			}
		}

		public EventCategory Get(long id, long userId)
		{
			// id and userId are formatted into the SQL as numbers. QueryFirstOrDefault yields null
			// when nothing matches.
			var query = string.Format( @"SELECT ""Id""
						  ,""Name""
						  ,""Order""
						  ,""IconId"" ,""Color""
						  ,""Timestamp"",""CustomerId"", ""UserId""
					  FROM public.""EventCategories"" WHERE ""Id""={0} AND ""UserId""={1} LIMIT 1", id, userId);

			using (var cnn = GetConnection()) {
				return cnn.QueryFirstOrDefault<EventCategory> (query);
			}
		}

		public void Delete (long categoryId, long userId)
		{
			// Events and customizations that used the category are reset to CategoryId 0. This
			// happens only when the user owns the category.
			const string query = @"UPDATE public.""EventDetails"" SET ""CategoryId""=0 WHERE ""CategoryId""=:id AND EXISTS(SELECT 1 FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId);
UPDATE public.""EventCustomization"" SET ""CategoryId""=0 WHERE ""CategoryId""=:id AND EXISTS(SELECT 1 FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId);
DELETE FROM public.""EventCategories"" WHERE ""Id""=:id AND ""UserId""=:userId;
";
			var param = new {id = categoryId, userId = userId};

			using (var cnn = GetConnection()) {
				// The three statements run as one command, in order. Both UPDATEs check that the
				// category still exists for the user, so they must run before the DELETE removes
				// it.
				cnn.Execute (query, param);
			}
		}

		/// <summary>
		/// Each template becomes a new category with Id 0, so Save inserts it for the user.
		/// CustomerId is not carried over.
		/// </summary>
		public void Copy (User user)
		{
			var patterns = GetPatterns ();
			foreach (var r in patterns) {
				r.UserId = user.Id;
				Save (new EventCategory {
					UserId = user.Id,
					Color = r.Color,
					IconId = r.IconId,
					Name = r.Name,
					Order = r.Order
				});
			}
		}

		List<EventCategory> GetPatterns ()
		{
			// Id is not selected, so the template objects keep the default Id.
			const string query = @"SELECT ""Name"", ""Color"", ""Order"", ""IconId"", ""Timestamp"", ""UserId"" FROM public.""EventCategories"" WHERE ""UserId"" IS NULL;";
			using (var cnn = GetConnection()) {
				return cnn.Query<EventCategory> (query).ToList ();
			}
		}
	}
}
