/*
 * Stores and reads attendance rows, each tying a contact to an event for a start and end date, in
 * the EventAttending table, using Dapper on connections from the base class. Save inserts when Id
 * is zero, skipping rows that repeat the same event, contact and dates, and then updates. With a
 * nonzero Id it updates by Id or by those same key fields. GetByEvents builds its filter from a
 * list of event ids and an optional contact, and three delete methods remove rows by event, by row
 * and contact, or by event and contact. Each method opens its own connection and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public sealed class EventAttendingRepository : RepositoryBase, IEventAttendingRepository
	{
		public EventAttendingRepository (IConnectionProvider connectionProvider) :
		base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public EventAttending Save (EventAttending data, ISessionContext sessionContext = null)
		{
			// Dapper binds these properties by name to the :Name placeholders. Type is cast to int
			// so the enum is stored as its number.
			var param = new {
				data.Id,
				data.StartDate,
				Date = data.StartDate,
				data.EndDate,
				data.ContactId,
				data.EventId,
				Type = (int)data.Type,
				data.Description
			};
			using (var cnn = GetConnection(sessionContext)) {
				// A zero Id means the row is new. The insert is skipped when a row with the same
				// event, contact, start and end already exists. In that case ExecuteScalar returns
				// no row, so Id stays 0 until the existing row's key is read back below.
				if (data.Id == 0) {
					data.Id = cnn.ExecuteScalar<long> (
						@"INSERT INTO public.""EventAttending"" 
						(""ContactId""  
						,""StartDate"" 
						,""EndDate"" 
						,""EventId"" 
						,""Type"",""Description"" ) 
				SELECT 
				:ContactId 
				,:StartDate 
				,:EndDate
				,:EventId 
				,:Type,:Description 
				 WHERE NOT EXISTS (SELECT ea.""EventId"" FROM public.""EventAttending"" ea 
				 WHERE ea.""EventId""=:EventId AND ea.""ContactId""=:ContactId 
				 AND ea.""StartDate""=:StartDate 
				 AND ea.""EndDate""=:EndDate) RETURNING ""Id"";",
						param,
						commandType : CommandType.Text);

					// This runs even after a fresh insert. It catches the skipped-insert case by
					// matching on event, contact and dates, so the existing row still gets the new
					// Type and Description. The existing row's Id is then read back.
					cnn.Execute (
						@"UPDATE public.""EventAttending"" 
				 SET ""ContactId"" = :ContactId 
				,""Description"" = :Description
				,""EventId"" = :EventId
				,""StartDate"" = :StartDate
				,""EndDate"" = :EndDate 
				,""Type"" = :Type 
				 WHERE (""EventId""=:EventId AND ""ContactId""=:ContactId 
				 AND ""StartDate""=:StartDate 
				 AND ""EndDate""=:EndDate) OR ""Id""=:Id ",
						param,
						commandType : CommandType.Text);
					// ORDER BY Id LIMIT 1 picks the lowest Id when several rows share the same
					// event, contact and dates.
					if (data.Id == 0)
						data.Id = cnn.ExecuteScalar<long> (
							@"SELECT ""Id"" FROM public.""EventAttending"" WHERE ""EventId""=:EventId AND ""ContactId""=:ContactId AND ""StartDate""=:StartDate AND ""EndDate""=:EndDate ORDER BY ""Id"" LIMIT 1",
							param,
							commandType : CommandType.Text);
					// The caller's object comes back with Id set. Its other fields are not
					// reloaded, so Timestamp keeps whatever it held before.
					return data;
				}
				// This matches by Id or by the key fields. For example, saving Id 5 with event 10,
				// contact 3 and dates X–Y updates row 5 and also any other row with event 10,
				// contact 3 and dates X–Y.
				cnn.Execute (
					@"UPDATE public.""EventAttending"" 
				 SET ""ContactId"" = :ContactId 
				,""Description"" = :Description
				,""EventId"" = :EventId
				,""StartDate"" = :StartDate
				,""EndDate"" = :EndDate 
				,""Type"" = :Type 
				 WHERE (""EventId""=:EventId AND ""ContactId""=:ContactId 
				 AND ""StartDate""=:StartDate 
				 AND ""EndDate""=:EndDate) OR ""Id""=:Id ",
					param,
					commandType : CommandType.Text);
			}
			return data;
		}

		public List<EventAttending> GetByEvents (List<long> ids, long? contactId)
		{
			// When FastAny reports no ids, an empty list comes back without opening a connection.
			if (!ids.FastAny ()) {
				return new List<EventAttending> (0);
			}

			// The ids are longs and are written into the SQL as numbers. For example, ids [4,7]
			// with contactId 9 give the conditions "EventId" IN (4,7) and "ContactId"=9, which
			// SqlHelper.GetWhere joins with AND.
			var sql = new List<string> (2);
			if (ids.Any ())
				sql.Add ("\"EventId\" IN (" + string.Join (",", ids) + ")");
			if (contactId.HasValue)
				sql.Add (string.Format ("\"ContactId\"={0}", contactId));
			var query = @"SELECT ""Id""  
,""EventId""  
,""StartDate"" 
,""EndDate"" 
,""ContactId""  
,""Type"" 
,""Timestamp""
,""Description""  
FROM public.""EventAttending""  " + SqlHelper.GetWhere (sql, " AND ") + " ";
			// The using declaration disposes the connection when the method ends, after ToList has
			// read all buffered rows.
			using var cnn = GetConnection ();
			return cnn.Query<EventAttending> (query, null, buffered:true, commandType:CommandType.Text).ToList ();
		}

		public void DeleteByEvent (long eventId)
		{
			using (var cnn = GetConnection()) {
				cnn.Execute (@"DELETE FROM public.""EventAttending""  where ""EventId"" =:eventId",
					new { eventId });
			}
		}

		/// <summary>
		/// Both conditions must match, so no row is removed when the id belongs to a different
		/// contact.
		/// </summary>
		public void Delete (long id, long contactId)
		{
			using (var cnn = GetConnection()) {
				cnn.Execute (@"DELETE FROM public.""EventAttending""  where ""Id"" =:id AND ""ContactId""=:contactId",
					new { id, contactId });
			}
		}

		public void DeleteByEventAndUser (long eventId, long userId)
		{
			using (var cnn = GetConnection()) {
				// The userId argument is matched against the ContactId column.
				cnn.Execute (@"DELETE FROM public.""EventAttending"" where ""EventId"" =:eventId AND ""ContactId""=:userId",
					new { eventId, userId });
			}
		}
	}
}
