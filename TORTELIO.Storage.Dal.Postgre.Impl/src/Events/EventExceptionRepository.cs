/*
 * Persists exceptions to recurring event series. Each row links a recurring id to a detail, with
 * its own dates and a status. Save inserts when Id is zero and otherwise updates by Id, stamping
 * LastModificationDate with the current UTC time both ways. Two readers fetch the rows for lists
 * of recurring ids or detail ids, and Delete removes all rows of one series.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;
using EventException = TORTELIO.Storage.Server.Dal.Events.EventException;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public sealed class EventExceptionRepository : RepositoryBase, IEventExceptionRepository
	{
		public EventExceptionRepository (IConnectionProvider connectionProvider) :
		base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public EventException Save (EventException data)
		{
			// Status is cast to int so the enum is stored as its number.
			var param = new {
				data.Id,
				data.StartDate,
				Date = data.StartDate,
				data.EndDate,
				data.FromRecurringId,
				data.DetailId,
				Status=(int)data.Status,
				data.OwnerId
			};
			using (var cnn = GetConnection()) {
				if (data.Id == 0) {
					// timezone('utc', now()) stores the transaction's start time as UTC without a
					// time zone.
					data.Id = cnn.ExecuteScalar<long> (
						@"INSERT INTO public.""EventExceptions"" 
				(""OwnerId""  
				,""StartDate"" 
				,""EndDate"" 
				,""DetailId"" 
				,""FromRecurringId""  
				,""Status"" 
				,""LastModificationDate"")
					VALUES
					(:OwnerId 
					,:StartDate 
					,:EndDate
					,:DetailId 
					,:FromRecurringId 
					,:Status 
					,timezone('utc', now())) RETURNING ""Id"";",
						param,
						commandType : CommandType.Text);
					return data;
				}
				// The update matches only Id. An unknown Id changes nothing, but data is still
				// returned.
				cnn.Execute (
					@"UPDATE public.""EventExceptions"" 
				 SET ""OwnerId"" = :OwnerId 
				,""DetailId"" = :DetailId
				,""FromRecurringId""=:FromRecurringId
				,""StartDate"" = :StartDate
				,""EndDate"" = :EndDate 
				,""Status"" = :Status 
				,""LastModificationDate"" = timezone('utc', now())
				WHERE ""Id""=:Id",
					param,
					commandType : CommandType.Text);
			}

			return data;
		}

		public List<EventException> GetByRecurringIds (List<long> ids)
		{

			// An empty id list returns an empty list without touching the database.
			if (!ids.FastAny ()) {
				return new List<EventException> (0);
			}

			// The ids are joined as numbers, so [12,15] gives IN (12,15). Id is not selected, so
			// the returned objects keep the default Id.
			var query = @"SELECT ""OwnerId""  
,""StartDate"" 
,""EndDate"" 
,""DetailId"" 
,""FromRecurringId""  
,""Status"" 
,""LastModificationDate""  
FROM public.""EventExceptions""  
where ""FromRecurringId"" IN (" + string.Join (",", ids) + ")";
			using var cnn = GetConnection ();
			return cnn.Query<EventException> (query, null, buffered:true, commandType:CommandType.Text).ToList ();
		}

		public List<EventException> GetByDetailIds (List<long> ids)
		{
			if (!ids.FastAny ()) {
				return new List<EventException> (0);
			}

			// Same shape as GetByRecurringIds but keyed on DetailId. A row can appear in both
			// readers.
			var query = @"SELECT ""OwnerId""  
,""StartDate"" 
,""EndDate"" 
,""DetailId"" 
,""FromRecurringId""  
,""Status"" 
,""LastModificationDate""  
FROM public.""EventExceptions""  
where ""DetailId"" IN (" + string.Join (",", ids) + ")";
			using var cnn = GetConnection ();
			return cnn.Query<EventException> (query, null, buffered:true, commandType:CommandType.Text).ToList ();
		}

		public void Delete (long recurringId)
		{
			using var cnn = GetConnection ();
			// Removes every exception of the series in one statement.
			cnn.Execute (@"DELETE FROM public.""EventExceptions""  where ""FromRecurringId"" =:recurringId",
				new { recurringId }, commandType:CommandType.Text);
		}
	}
}
