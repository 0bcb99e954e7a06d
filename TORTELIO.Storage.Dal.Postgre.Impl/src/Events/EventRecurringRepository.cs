/*
 * Stores recurrence rules for events in the EventRecurring table. Get reads a rule by its EventId.
 * Save inserts a rule when Id is zero, returning the generated key, and otherwise rewrites the
 * rule's timing fields by Id.
 */
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public sealed class EventRecurringRepository : RepositoryBase, IEventRecurringRepository
	{
		public EventRecurringRepository (IConnectionProvider connectionProvider) : 
		base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public EventRecurring Get(long eventId)
		{
			using (var cnn = GetConnection()) {
				// This matches on EventId, not Id. Id, StartDate and EndDate are not selected, and
				// it returns null when the event has no rule.
				return cnn.QueryFirstOrDefault<EventRecurring> (
					@"SELECT ""EventId"",""Type"",""Interval"",""Hours"",""Minutes"",""Seconds"",""Duration"",""DayNumber"",""MonthNumber"",""WeekNumber"",""DayOfWeek"",""Count"" FROM public.""EventRecurring"" WHERE ""EventId""=:eventId LIMIT 1",
					new { eventId },
					commandType: CommandType.Text);
			}
		}

		public EventRecurring Save(EventRecurring data)
		{
			// Only these fields are written. EventId, Type and Duration, which Get reads, are not
			// part of the insert or the update.
			var param = new {
				data.Id,
				data.StartDate,
				data.EndDate,
				data.DayNumber,
				data.DayOfWeek,
				data.Hours,
				data.Minutes,
				data.Seconds,
				data.Interval,
				data.MonthNumber,
				data.WeekNumber,
				data.Count
			};
			using (var cnn = GetConnection ()) {
				if (data.Id == 0) {
                    // The generated key comes from RETURNING "Id" and is set on data before it is
                    // returned.
                    data.Id = cnn.ExecuteScalar<long>(
						@"INSERT INTO public.""EventRecurring"" 
(""StartDate"",""EndDate"" 
,""Interval"" ,""Hours""
,""Minutes""
,""Seconds"" ,""DayNumber"" ,""MonthNumber"" ,""WeekNumber"" ,""DayOfWeek""
,""Count"") VALUES (:StartDate
,:EndDate
,:Interval
,:Hours
,:Minutes
,:Seconds 
,:DayNumber 
,:MonthNumber 
,:WeekNumber 
,:DayOfWeek
,:Count) RETURNING ""Id"";",
                        param,
                        commandType : CommandType.Text);
                    return data;
				}
				// The update matches only Id. An unknown Id changes no row, and data is still
				// returned unchanged.
				cnn.Execute (
					@"UPDATE public.""EventRecurring"" SET ""StartDate""=:StartDate,""EndDate""=:EndDate 
				,""Interval"" = :Interval ,""Hours"" =:Hours,""Minutes"" =:Minutes
				, ""Seconds"" = :Seconds ,""DayNumber"" = :DayNumber ,""MonthNumber"" = :MonthNumber ,""WeekNumber"" = :WeekNumber
                ,""Count""=:Count
                ,""DayOfWeek"" = :DayOfWeek WHERE ""Id""=:Id",
					param,
					commandType : CommandType.Text);
			}

			return data;
		}
	}
}
