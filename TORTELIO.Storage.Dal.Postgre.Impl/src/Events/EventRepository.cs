/*
 * Reads and writes calendar events in PostgreSQL through Dapper. A shared EventDetails row holds
 * an event's description and can link to an optional EventRecurring rule, while Events rows are
 * dated occurrences that point back to it through DetailId. Reads put together an SQL WHERE clause
 * from an EventDataRequest in FillCondition, then map each flat EventInternal row to Event or
 * EventDetail through Map and MapDetails. Save(EventDetail) stores the recurring rule first, then
 * inserts or updates the detail; when a non-owner saves, their category goes to a per-user
 * EventCustomization row instead. Deletions first copy the event's CalendarId and Uid into
 * EventDeleted, which GetDeletedEvents later returns, and then clear the dependent tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Contracts.Events;
using static TORTELIO.Storage.Server.Dal.ConstsRepositories;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Dal.Postgre;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Events
{
	public sealed class EventRepository : RepositoryBase, IEventRepository
	{
		/// <summary>
		/// Recurring rules are saved through this repository before the detail row is written, so
		/// the detail's RecurringId parameter carries the rule's stored id.
		/// </summary>
		private readonly IEventRecurringRepository _eventRecurringRepository;

		/// <summary>
		/// Both the provider and the R7StorageServerConnection constant go to RepositoryBase, which
		/// supplies the GetConnection calls used throughout this class.
		/// </summary>
		public EventRepository(IConnectionProvider connectionProvider, IEventRecurringRepository eventRecurringRepository)
			: base(connectionProvider, R7StorageServerConnection)
		{
			_eventRecurringRepository = eventRecurringRepository;
		}

		/// <summary>
		/// A null or empty id returns false without touching the database. Otherwise the result is
		/// true when at least one EventDetails row carries that ExternalId; LIMIT 1 plus Any()
		/// checks only for existence.
		/// </summary>
		public bool IsExists(string externalId)
		{
			if (string.IsNullOrEmpty(externalId)) return false;
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add(":externalId", externalId);
				return connection.Query<long>(@"SELECT ed.""Id""  
                                                FROM ""EventDetails"" ed  
                                                WHERE ed.""ExternalId""=:ExternalId LIMIT 1", parameters, commandType: CommandType.Text).Any();
			}
		}

		/// <summary>
		/// Returns the detail Id of the first row matching both uid and owner. If nothing matches,
		/// QuerySingleOrDefault&lt;long&gt; yields 0, and an empty uid also returns 0, so callers
		/// must read 0 as "not found". LIMIT 1 keeps QuerySingleOrDefault from throwing when
		/// several rows match.
		/// </summary>
		public long Get(string uid, long ownerId)
		{
			if (string.IsNullOrEmpty(uid))
				return 0;
			using (var connection = GetConnection())
			{
				return connection.QuerySingleOrDefault<long>(@"SELECT ed.""Id""  
                                                FROM ""EventDetails"" ed  
                                                WHERE ed.""Uid""=:uid AND ed.""OwnerId"" = :ownerId LIMIT 1", new { uid = uid, ownerId = ownerId });
			}
		}

		/// <summary>
		/// Returns one Event per Events row, joined to its detail and calendar and, where present,
		/// to a category and a recurring rule. Because the joins to EventDetails and Calendars are
		/// inner joins, an occurrence whose detail or calendar row is missing is dropped. The left
		/// joins leave the category and rule columns null, and MapDetails turns those nulls into a
		/// null Category or Recurring.
		/// </summary>
		public List<Event> Get(EventDataRequest request)
		{
			var condition = new List<string>(); //where
			var parameters = new DynamicParameters();
			// FillCondition binds :StartDate, :EndDate, :like and the user parameters into this
			// same DynamicParameters instance. The query must therefore be run with it, or the
			// placeholders in the clauses stay unbound.
			FillCondition(request, condition, parameters);
			var where = SqlHelper.GetWhere(condition);
			// The column aliases must match EventInternal property names, because Dapper maps by
			// name. ed."Id" is selected both as Id and as DetailId, and Map takes Event.Id from
			// DetailId.
			var sql = string.Format(@"SELECT ed.""Timestamp"",c.""TimeZoneId"" as ""CalendarTimeZoneId"" ,ed.""TimeZoneId"",ed.""EndTimeZoneId"",ed.""IsAllDay"",ed.""Uid"",ed.""Id"" ,ed.""OwnerId"" ,entity.""Date"",er.""StartDate"",er.""EndDate"",ed.""Id"" as ""DetailId""  ,ed.""CalendarId"" ,ed.""Type""  ,entity.""Status"" ,ed.""DurationInSeconds"" ,ed.""Description""  ,ed.""Address"",ed.""HasParticipant"",ed.""GeoId"" ,entity.""LastModificationDate"",ed.""Name"" ,ed.""IsPrivate""  ,ed.""HasMaterials"", ed.""IsFree"" ,ed.""ExternalId"", ed.""Sequence"" ,er.""Id"" as RecurringId   ,er.""Interval"" as RecurringInterval ,er.""Hours"" as Hours,er.""Minutes"" as Minutes ,er.""Seconds"" as Seconds ,er.""DayNumber"" as RecurringDayNumber ,er.""MonthNumber"" as RecurringMonthNumber ,er.""WeekNumber"" as RecurringWeekNumber  ,er.""DayOfWeek"" as RecurringDayOfWeek ,er.""Count"",ec.""Id"" as CategoryId ,ec.""Name"" as CategoryName ,ec.""Order"" as CategoryOrder ,ec.""IconId"" as CategoryIconId, ed.""OrganizerId""  FROM public.""Events"" entity   INNER JOIN ""EventDetails"" ed   ON ed.""Id""=entity.""DetailId""  INNER JOIN public.""Calendars"" c  ON c.""Id""=ed.""CalendarId""  LEFT JOIN public.""EventCategories"" ec  ON ec.""Id""=ed.""CategoryId""  LEFT JOIN public.""EventRecurring"" er  ON er.""Id""=ed.""RecurringId""  {0}", where);
			using (var connection = GetConnection())
			{
				return connection.Query<EventInternal>(sql, parameters, commandType: CommandType.Text)
								.Select(Map)
								 .ToList();
			}
		}

		/// <summary>
		/// Adds each filter as its own parenthesized entry in condition. The calendar filter, the
		/// participation match and the explicit event ids are alternatives OR-ed into a single
		/// entry. For example, CalendarIds {3,5} with EventIds {9} yields (ed."CalendarId" IN (3,5)
		/// OR ed."Id" IN (9)), so an event matches if it sits in one of those calendars or has one
		/// of those ids.
		/// </summary>
		private static void FillCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
		{
			var orConidition = new List<string>();


			if (request.CalendarIds.FastAny())
			{
				var calendars = string.Join(",", request.CalendarIds);
				orConidition.Add("ed.\"CalendarId\" IN (" + calendars + ")");

				// The participation alternative is only considered when calendars were requested
				// and a user is supplied. Without a user, GetCondition would dereference null.
				if (request.IsCheckParticipation && request.User != null)
				{
					GetCondition(request, orConidition, p);
				}
			}



			if (request.EventIds.FastAny())
				orConidition.Add("ed.\"Id\" IN (" + string.Join(",", request.EventIds) + ")");

			// When neither calendars nor event ids are given, no id-based restriction is added at
			// all.
			if (orConidition.FastAny())
				condition.Add("(" + string.Join(" OR ", orConidition) + ")");


			//Include дата окончания
			if (request.StartDate != null)
			{
				// With both bounds given, a row passes if it has no rule or an unbounded rule, if
				// the rule span covers StartDate, if it covers EndDate, or if it lies inside the
				// window. For example, a rule running 10..20 against a request for 15..25 passes
				// the second branch, because 10 <= 15 and 15 < 20. Non-recurring details have null
				// er columns through the left join, so they always pass.
				if (request.EndDate != null)
				{
					p.Add(":StartDate", request.StartDate);
					p.Add(":EndDate", request.EndDate);

					condition.Add("((er.\"StartDate\" is null AND er.\"EndDate\" is null) OR ((er.\"StartDate\" is null OR er.\"StartDate\" <= :StartDate) AND (er.\"EndDate\" is null OR :StartDate<er.\"EndDate\")) OR " +
								 	" ((er.\"StartDate\" is null OR er.\"StartDate\" <= :EndDate) AND (er.\"EndDate\" is null OR :EndDate<er.\"EndDate\")) OR " +
								  	" ((er.\"StartDate\" is null OR er.\"StartDate\" > :StartDate) AND (er.\"EndDate\" is null OR :EndDate>=er.\"EndDate\")))");
				}
				else
				{
					p.Add(":StartDate", request.StartDate);
					// Only a start was given: rules that end on or after it, or that have no
					// end, match.
					condition.Add("(er.\"EndDate\" is null OR er.\"EndDate\">=:StartDate)");
				}
			}
			else if (request.EndDate != null)
			{
				// Only an end was given, so a row is kept if its rule has no end or ends at or
				// after that end. For example, with EndDate 50, a rule ending at 40 is dropped and
				// one ending at 60 is kept.
				p.Add(":EndDate", request.EndDate);
				condition.Add("(er.\"EndDate\" is null OR er.\"EndDate\">=:EndDate)");
			}


			//filter text
			if (!string.IsNullOrEmpty(request.Query))
			{
				// The query is wrapped in % on both sides for a substring match, and ILIKE makes
				// the match case-insensitive in PostgreSQL. A row matches on its name, its
				// description, or the FullName of any participant whose EntityType is Contact.
				p.Add(":like", "%" + request.Query + "%");
				condition.Add("(ed.\"Name\" ILIKE  " +
							  ":like  " +
							  "OR " +
							  "ed.\"Description\" ILIKE :like  " +

							  "OR (EXISTS (SELECT ep.\"Id\" " +
							  "FROM public.\"EventParticipants\" AS ep   " +
							  "INNER JOIN public.\"Contacts\" AS  cont  " +
							  "ON cont.\"Id\"= ep.\"EntityId\" " +
							  "AND cont.\"FullName\" ILIKE  " +
							  ":like  " +
							  string.Format(" WHERE ep.\"EventId\"=ed.\"Id\" " +
										  "AND ep.\"EntityType\"={0})))", (int)EntityTypes.Contact));
			}
		}

		/// <summary>
		/// Adds the alternative that picks up events the user takes part in. The detail must have
		/// HasParticipant set and an EventParticipants row whose EntityId is the user's contact id
		/// with EntityType Contact. When AvailableCalendarIds is given, events in those calendars
		/// are kept out of this alternative.
		/// </summary>
		private static void GetCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
		{
			var user = request.User;
			p.Add(":userId", user.Id);
			p.Add(":contactId", user.ContactId);
			//dont filter by author if event in calendar this user
			var calendarCondition = new List<string>();

			var filterByAuthor = string.Empty;
			if (request.AvailableCalendarIds.FastAny())
			{
				var ids = string.Join(",", request.AvailableCalendarIds);
				// The fragment ends in " AND " so that it joins straight onto the HasParticipant
				// test; when it stays empty, the clause simply starts with that test.
				filterByAuthor = "ed.\"CalendarId\" NOT IN (" + ids + ") AND ";
			}

			calendarCondition.Add("(" + filterByAuthor + " ed.\"HasParticipant\"=True AND\t\t\t\t\t EXISTS ( SELECT \"Id\" FROM public.\"EventParticipants\" AS ep " + String.Format(" WHERE ep.\"EventId\"=ed.\"Id\" AND  (ep.\"EntityId\"=:contactId AND ep.\"EntityType\"={0}) ))", (int)EntityTypes.Contact));
			
			// calendarCondition holds a single entry here. The extra parentheses keep it as one
			// operand inside the caller's OR list.
			condition.Add("(" + string.Join(" OR ", calendarCondition) + ")");
		}

		/// <summary>
		/// Starts from EventRecurring and inner-joins EventDetails, so only details that have a
		/// rule are returned: one EventDetail per rule and detail pair, mapped through MapDetails.
		/// No Events rows are involved. The FillCondition clauses refer only to the ed and er
		/// aliases and to subqueries, so they still apply to this FROM clause.
		/// </summary>
		public List<EventDetail> GetRecurring(EventDataRequest request)
		{
			var condition = new List<string>(); //where
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				FillCondition(request, condition, parameters);

				var where = SqlHelper.GetWhere(condition);

				var sql = string.Format(@"SELECT ed.""Timestamp"",c.""TimeZoneId"" as ""CalendarTimeZoneId"" ,ed.""TimeZoneId"",ed.""EndTimeZoneId"",ed.""IsAllDay"",ed.""LastModificationDate"",ed.""Uid"" ,ed.""Id"" ,ed.""OwnerId"",er.""StartDate"",er.""EndDate"",ed.""Id"" as ""DetailId"" ,ed.""CalendarId"" ,ed.""Type"" ,ed.""HasParticipant"" ,ed.""DurationInSeconds"" ,ed.""Description"" ,ed.""Address"" ,ed.""GeoId""  ,ed.""Name""  ,ed.""IsPrivate"" ,ed.""HasMaterials"" ,ed.""ExternalId"", ed.""Sequence"" ,er.""Id"" as RecurringId ,er.""Interval"" as RecurringInterval ,er.""Hours"" as Hours,er.""Minutes"" as Minutes ,er.""Seconds"" as Seconds ,er.""DayNumber"" as RecurringDayNumber ,er.""MonthNumber"" as RecurringMonthNumber ,er.""WeekNumber"" as RecurringWeekNumber  ,er.""DayOfWeek"" as RecurringDayOfWeek ,er.""Count"",ec.""Id"" as CategoryId ,ec.""Name"" as CategoryName ,ec.""Order"" as CategoryOrder ,ec.""IconId"" as CategoryIconId, ed.""OrganizerId""  FROM public.""EventRecurring"" er   INNER JOIN ""EventDetails"" ed   ON ed.""RecurringId""=er.""Id""  INNER JOIN public.""Calendars"" c  ON c.""Id""=ed.""CalendarId""  LEFT JOIN public.""EventCategories"" ec  ON ec.""Id""=ed.""CategoryId"" {0}", where);

				return connection.Query<EventInternal>(sql, parameters, commandType: CommandType.Text)
								.Select(MapDetails)
								 .ToList();
			}
		}

		/// <summary>
		/// Event.Id is taken from the detail id, not from the Events row id. SingleId reads
		/// EventId, which only GetOneTime selects (as entity."Id"), so in the other queries that
		/// map through here it keeps its default value.
		/// </summary>
		private static Event Map(EventInternal x)
		{
			var details = MapDetails(x);
			return new Event
			{
				Id = x.DetailId,
				Status = x.Status,
				LastModificationDate = x.LastModificationDate,
				Date = x.Date,
				Details = details,
				SingleId = x.EventId
			};
		}


		/// <summary>
		/// Builds a Category only when CategoryId is non-null and a Recurring only when RecurringId
		/// is non-null; that is, only when the left joins found a row. This is why the (long) casts
		/// on those ids cannot meet null.
		/// </summary>
		private static EventDetail MapDetails(EventInternal x)
		{
			EventCategory category = null;
			if (x.CategoryId != null)
				category = new EventCategory { Id = (long)x.CategoryId, Name = x.CategoryName, Order = x.CategoryOrder, IconId = x.CategoryIconId };

			var details = new EventDetail
			{
				CalendarTimeZoneId = x.CalendarTimeZoneId,
				Id = x.DetailId,
				Description = x.Description,
				Name = x.Name,
				Type = x.Type,
				Address = x.Address,
				GeoId = x.GeoId,
				IsFree = x.IsFree,
				DurationInSeconds = x.DurationInSeconds,
				ExternalId = x.ExternalId,
				HasMaterials = x.HasMaterials,
				IsPrivate = x.IsPrivate,
				OwnerId = x.OwnerId,
				IsAllDay = x.IsAllDay,
				CalendarId = x.CalendarId,
				HasParticipant = x.HasParticipant,
				Category = category,
				LastModificationDate = x.LastModificationDate,
				Uid = x.Uid,
				ParentId = x.ParentId,
				EndTimeZoneId = x.EndTimeZoneId,
				TimeZoneId = x.TimeZoneId,
				Timestamp = x.Timestamp,
				OrganizerId = x.OrganizerId,
			};

			if (x.RecurringId != null)
			{
				details.Recurring = new EventRecurring
				{
					EndDate = x.EndDate,
					StartDate = x.StartDate,
					Id = (long)x.RecurringId,
					Interval = x.RecurringInterval,
					Hours = x.Hours,
					Minutes = x.Minutes,
					Seconds = x.Seconds,
					DayOfWeek = x.RecurringDayOfWeek,
					DayNumber = x.RecurringDayNumber,
					MonthNumber = x.RecurringMonthNumber,
					WeekNumber = x.RecurringWeekNumber,
					Count = x.Count
				};
			}
			return details;
		}

		/// <summary>
		/// Saves the recurring rule, fills in a Uid if one is missing, and then either inserts a
		/// new detail or runs an UPDATE script. For an existing id, Get(long) loads the stored row;
		/// a missing row throws NotFound. The UPDATE leaves OwnerId, CalendarId, Uid, Timestamp,
		/// HasMaterials and OrganizerId unchanged, which are handled by ChangeOwner,
		/// ChangeCalendar, UpdateUid and UpdateHasMaterial instead. Returns the same object with Id
		/// and the defaulted fields filled in.
		/// </summary>
		public EventDetail Save(EventDetail data)
		{
			var query = @"UPDATE public.""EventDetails""  SET ""TimeZoneId""=:TimeZoneId,""EndTimeZoneId""=:EndTimeZoneId,""IsAllDay"" = :IsAllDay, ""ParentId"" = :ParentId ,""Type"" = :Type, ""Name""=:name,""DurationInSeconds"" = :DurationInSeconds ,""Description"" = :Description,""Address"" = :Address,""Place"" = :Place,""GeoId"" = :GeoId,""HasParticipant"" = :HasParticipant ,""LastModificationDate"" = :LastModificationDate,""IsPrivate"" = :IsPrivate ,""ExternalId"" = :ExternalId, ""Sequence"" = :Sequence, ""IsFree"" = :IsFree
WHERE ""Id""=:Id;";

			if (data.Recurring != null)
			{
				// The saved rule replaces the input rule, so data.Recurring.Id feeds the
				// recurringId parameter used by both the INSERT and the appended UPDATE.
				data.Recurring = _eventRecurringRepository.Save(data.Recurring);
				// This statement takes effect only on the update path; new rows get RecurringId
				// from the INSERT's column list.
				query += @"UPDATE public.""EventDetails"" SET ""RecurringId""=:recurringId
					   WHERE ""Id""=:Id;";
			}

			// The UPDATE statements do not write Uid, so a generated value reaches the table only
			// through the INSERT.
			if (string.IsNullOrEmpty(data.Uid))
				data.Uid = Guid.NewGuid().ToString();


			// An Id of 0 marks a new detail; any other value must already exist.
			if (data.Id != 0)
			{
				var old = Get(data.Id);
				if (old == null)
				{
					throw new ApiException(ApiStatusCode.NotFound, string.Format("Event not found {0}", data.Id));
				}
				// When the saver is not the owner, the shared row keeps the owner's OwnerId and
				// Category. The saver's category choice is stored only in EventCustomization.
				if (old.Details.OwnerId != data.CurrentUserId)
				{
					// This must run before data.Category is overwritten on the next lines, because
					// SaveCustomization reads the category the saver chose.
					SaveCustomization(data);
					data.OwnerId = old.Details.OwnerId;
					data.Category = old.Details.Category;
				}
				else 
				{
					// Only the owner's save changes CategoryId on the shared row. A missing
					// category is written as 0, because of the ?? 0 in the parameters.
					query += @"UPDATE public.""EventDetails"" SET ""CategoryId""=:categoryId
					   WHERE ""Id""=:Id;";
				}
			}

			// HasParticipant is always recomputed from the Participants list, and any value the
			// caller set is ignored.
			data.HasParticipant = data.Participants.FastAny();
			// The ?? operators keep caller-supplied timestamps and fall back to the current UTC
			// time only when they are null.
			data.Timestamp = data.Timestamp ?? DateTime.UtcNow;
			data.LastModificationDate = data.LastModificationDate ?? DateTime.UtcNow;

			var parameters = new
			{
				id = data.Id,
				name = data.Name,
				isAllDay = data.IsAllDay,
				categoryId = data.Category?.Id ?? 0,
				recurringId = data.Recurring?.Id,
				address = data.Address,
				externalId = data.ExternalId,
				description = data.Description,
				durationInSeconds = data.DurationInSeconds,
				place = data.Place,
				isFree = data.IsFree,
				hasMaterials = data.HasMaterials,
				type = (int)data.Type,
				geoId = data.GeoId,
				calendarId = data.CalendarId,
				isPrivate = data.IsPrivate,
				ownerId = data.OwnerId,
				parentId = data.ParentId,
				hasParticipant = data.HasParticipant,
				uid = data.Uid,
				timeZoneId = data.TimeZoneId,
				endTimeZoneId = data.EndTimeZoneId,
				timestamp = data.Timestamp,
				lastModificationDate = data.LastModificationDate,
				sequence = data.Sequence,
				organizerId = data.OrganizerId,
				sourceType = data.SourceType
			};

			using (var connection = GetConnection())
			{
				if (data.Id == 0)
				{
					// RETURNING "Id" hands back the generated key, which is stored in data.Id so
					// the caller receives it.
					data.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""EventDetails"" (""Timestamp"",""LastModificationDate"",""TimeZoneId"",""EndTimeZoneId"",""IsAllDay"",""Uid"",""HasParticipant"",""OwnerId"",""ParentId"",""CalendarId"",""CategoryId"",""RecurringId"",""Type"",""Name"",""ExternalId"",""Description"",""DurationInSeconds"",""Place"",""Address"",""GeoId"",""IsPrivate"",""HasMaterials"",""Sequence"",""OrganizerId"",""SourceType"", ""IsFree"")
                            VALUES (:Timestamp,:LastModificationDate,:TimeZoneId,:EndTimeZoneId,:IsAllDay,:Uid,:HasParticipant,:OwnerId,:ParentId,:CalendarId,:CategoryId,:RecurringId,:Type,:Name,:ExternalId,:Description,:DurationInSeconds,:Place,:Address,:GeoId,:IsPrivate,:HasMaterials,:Sequence,:OrganizerId,:SourceType, :IsFree) RETURNING ""Id"";", parameters, commandType: CommandType.Text);
				}
				else
				{
					// The statements built above, separated by semicolons, are sent in a single
					// Execute call.
					connection.Execute(query, parameters, commandType: CommandType.Text);
				}
			}
			return data;
		}

		//Сохраняем данные кастомизецаии
		private EventDetail SaveCustomization(EventDetail data)
		{
			// Works as an upsert for one (event, user) pair. The INSERT adds a row only if none
			// exists yet, and the UPDATE then sets the category in either case. If no category is
			// given, 0 is stored.
			var query = @"INSERT INTO public.""EventCustomization""
								(""EventId"", ""UserId"", ""CategoryId"")
								SELECT :eventId, :userId, :categoryId WHERE NOT EXISTS (SELECT ec.""UserId"" FROM public.""EventCustomization"" as ec WHERE ec.""EventId""=:eventId AND ec.""UserId""=:userId);";
			query += @"UPDATE public.""EventCustomization""
					   SET ""CategoryId""=:categoryId
					   WHERE ""EventId""=:eventId AND ""UserId""=:userId;";

			var parameters = new
			{
				eventId = data.Id,
				userId = data.CurrentUserId,
				categoryId = data.Category?.Id ?? 0
			};

			using (var connection = GetConnection())
			{
				connection.Execute(query, parameters);
				return data;
			}
		}

		/// <summary>
		/// Returns the tombstones that Delete and ClearCalendar write. A time filter keeps entries
		/// whose LastModificationDate is at or after that time, inclusive. :time is bound even when
		/// it is null, but the clause that uses it is added only when it is non-null.
		/// </summary>
		public List<EventDeleted> GetDeletedEvents(long calendarId, DateTime? time = null)
		{
			var condition = new List<string> { "\"CalendarId\"=:calendarId" };
			if (time != null)
				condition.Add("\"LastModificationDate\">=:time");

			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add(":calendarId", calendarId);
				parameters.Add(":time", time);
				var where = SqlHelper.GetWhere(condition);

				var sql = $"SELECT  \"Id\",\"CalendarId\",\"Uid\",\"LastModificationDate\" FROM public.\"EventDeleted\" {where}";

				return connection.Query<EventDeleted>(sql, parameters, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Opens its own connection and delegates to the private overload.
		/// </summary>
		public void SaveParticipants(EventDetail data)
		{
			using (var connection = GetConnection())
			{
				SaveParticipants(data, connection);
			}
		}

		/// <summary>
		/// Brings the stored participants in line with data.Participants. It sets the
		/// HasParticipant flag first. An empty list removes every participant and attending row for
		/// the event. Otherwise stored entries whose EntityId_EntityType key is absent from the new
		/// list are deleted, and every new entry is updated or inserted.
		/// </summary>
		private void SaveParticipants(EventDetail data, IDbConnection connection)
		{
			var participants = data.Participants;
			var hasParticipants = data.Participants.FastAny();
			connection.Execute(@"UPDATE public.""EventDetails"" SET ""HasParticipant""=:HasParticipant 
								 WHERE ""Id""=:Id"
									, new { HasParticipant = hasParticipants, Id = data.Id }
				, commandType: CommandType.Text);

			if (!hasParticipants)
			{
				connection.Execute("DELETE FROM  public.\"EventParticipants\" WHERE \"EventId\"=:EventId;" +
													"DELETE FROM public.\"EventAttending\"  where \"EventId\" =:EventId;",
										new
										{
											EventId = data.Id
										}, commandType: CommandType.Text);
				return;
			}

			var currentParticipants = GetParticipants(data.Id);

			// ToDictionary throws ArgumentException if two participants share the same EntityId
			// and EntityType, because they produce the same key.
			var newParticipants = participants.ToDictionary(GetKey);

			var queries = new List<string>();
			//Delete
			foreach (var p in currentParticipants)
			{
				var key = GetKey(p);

				if (!newParticipants.ContainsKey(key))
				{
					// The values are written straight into the SQL text because these statements
					// run inside a PostgreSQL DO block, which cannot take bind parameters.
					queries.Add(string.Format("DELETE FROM  public.\"EventParticipants\" " +
												"WHERE \"EventId\"={0} " +
													"AND \"EntityId\"={1} " +
													"AND \"EntityType\"={2};",
											   data.Id, p.EntityId, (int)p.EntityType));
					// EventAttending is keyed by ContactId, so it is cleaned up only for
					// participants of Contact type.
					if (p.EntityType == EntityTypes.Contact)
						queries.Add(string.Format("DELETE FROM public.\"EventAttending\"  where \"EventId\" ={0} AND \"ContactId\"={1};",
												data.Id, p.EntityId));
				}

			}

			//Add
			foreach (var p in data.Participants)
			{
				// This sets EventId on the caller's own participant objects, so after the call
				// they point at this event.
				p.EventId = data.Id;
				// The UPDATE refreshes Visit and AccessType if the row exists, and the guarded
				// INSERT adds it if it does not. Running both gives an upsert keyed on event,
				// entity and type.
				connection.Execute(@" UPDATE  public.""EventParticipants"" SET ""Visit""=:Visit,""AccessType""=:AccessType " +
											@" WHERE ""EventId""=:EventId AND ""EntityId""=:EntityId AND ""EntityType""=:EntityType; " +

											"INSERT INTO public.\"EventParticipants\" (\"EventId\" ,\"EntityId\" ,\"EntityType\",\"Visit\",\"AccessType\") " +
											" SELECT :EventId ,:EntityId ,:EntityType,:Visit,:AccessType " +
											" WHERE Not EXISTS(SELECT \"Id\"  FROM  public.\"EventParticipants\" " +
													"WHERE \"EventId\"=:EventId AND \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType);"
										  , new
										  {
											  EventId = data.Id,
											  EntityId = p.EntityId,
											  EntityType = (int)p.EntityType,
											  Visit = (int?)p.Visit,
											  AccessType = (int)p.AccessType
										  }, commandType: CommandType.Text);
			}
			if (queries.FastAny())
			{
				var query = string.Join(" ", queries);
				// The deletions are run as one anonymous DO block after all the upserts have been
				// applied.
				var script = "DO $$ BEGIN " + query + " END $$";

				connection.Execute(script, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Keys combine the id with the enum name. For example, EntityId 42 with
		/// EntityTypes.Contact gives "42_Contact". Both sides of the comparison in SaveParticipants
		/// use this same function.
		/// </summary>
		private static string GetKey(EventParticipant x)
		{
			return string.Format("{0}_{1}", x.EntityId, x.EntityType);
		}

		/// <summary>
		/// Inserts or updates the Events row for one occurrence, and the database sets
		/// LastModificationDate to the current UTC time. An update changes only Date, Status and
		/// that timestamp. DetailId, OwnerId and RecurringId are fixed at insert, and CalendarId
		/// later changes only through ChangeCalendar or ChangeOwner. data.Details must be non-null
		/// because its fields feed the parameters.
		/// </summary>
		public Event Save(Event data)
		{
			var parameters = new
			{
				id = data.Id,
				date = data.Date,
				recurringId = data.Details.Recurring?.Id,
				detailId = data.Details.Id,
				status = (int)data.Status,
				calendarId = data.Details.CalendarId,
				ownerId = data.Details.OwnerId
			};
			using (var connection = GetConnection())
			{
				if (data.Id == 0)
				{
					data.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""Events"" (""Date""  ,""OwnerId""  ,""CalendarId""  ,""DetailId"" ,""RecurringId"" ,""Status"" ,""LastModificationDate"") VALUES (:Date ,:OwnerId ,:CalendarId ,:DetailId ,:RecurringId  ,:Status ,timezone('utc', now())) RETURNING ""Id"";", parameters, commandType: CommandType.Text);
				}
				else
				{
					connection.Execute(@"UPDATE public.""Events""  SET ""Date"" = :Date ,""Status"" = :Status ,""LastModificationDate"" = timezone('utc', now()) WHERE ""Id""=:Id", parameters, commandType: CommandType.Text);
				}
			}
			;
			return data;
		}

		/// <summary>
		/// Throws ArgumentException when no ids are given. Otherwise the ids are joined into an IN
		/// list, and only the given user's customization rows are returned.
		/// </summary>
		public List<EventCustomization> GetCustomizations(List<long> ids, long userId)
		{
			if (!ids.FastAny())
				throw new ArgumentException("Ids can't be empty");

			var condition = "WHERE \"EventId\" IN (" + string.Join(',', ids) + ") AND \"UserId\"=@userId";
			var sql = @"SELECT ""EventId""
									   ,""UserId""
									   ,""CategoryId"" FROM public.""EventCustomization"" " + condition;
			var paramerters = new { userId = userId };
			using (var connection = GetConnection())
			{
				return connection.Query<EventCustomization>(sql, paramerters).ToList();
			}
		}

		/// <summary>
		/// Deletes the single customization row for this event and user; if no such row exists,
		/// nothing changes.
		/// </summary>
		public void DeleteCustomization(long eventId, long userId)
		{
			var parameters = new { eventId = eventId, userId = userId };
			using (var connection = GetConnection())
			{
				connection.Execute(@"DELETE FROM public.""EventCustomization""
								WHERE ""EventId""=:eventId AND ""UserId""=:userId;", parameters);
			}
		}

		/// <summary>
		/// Exceptions tied to the rule through FromRecurringId are removed before the rule itself.
		/// EventDetails rows that reference the rule are not changed here.
		/// </summary>
		public void DeleteRecurring(long recurringId)
		{
			var sql = "DELETE FROM public.\"EventExceptions\" where \"FromRecurringId\" =:recurringId;" +
					"DELETE FROM public.\"EventRecurring\" where \"Id\"=:recurringId;";

			using (var connection = GetConnection())
			{
				connection.Execute(sql, new { recurringId = recurringId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// The tombstone INSERT has to run first, while the EventDetails rows it copies from still
		/// exist. Every following DELETE finds its targets through subqueries on EventDetails, so
		/// EventDetails must be cleared after all of them. Events rows are then removed by their
		/// own CalendarId. Only details with a non-null Uid get a tombstone.
		/// </summary>
		public void ClearCalendar(long calendarId)
		{
			using (var connection = GetConnection())
			{
				connection.Execute("INSERT INTO public.\"EventDeleted\"" +
					"( \"CalendarId\",\"Uid\") SELECT \"CalendarId\",\"Uid\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId AND \"Uid\" is not null; " +
					"DELETE FROM public.\"EventDirectories\" where \"EventId\" IN(SELECT \"Id\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId); " +
				   "DELETE FROM public.\"EventParticipants\" where \"EventId\" IN(SELECT \"Id\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId);" +
				   "DELETE FROM public.\"EventExceptions\" where \"FromRecurringId\" IN(SELECT \"RecurringId\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId);" +
				   "DELETE FROM public.\"EventAttending\"  where \"EventId\"  IN(SELECT \"Id\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId);" +
				   "DELETE FROM public.\"EventRecurring\" where \"Id\" IN(SELECT \"RecurringId\" FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId AND \"RecurringId\" is not null);" +
				   "DELETE FROM public.\"EventDetails\" where \"CalendarId\"=:calendarId;" +
				   "DELETE FROM public.\"Events\" where \"CalendarId\"=:calendarId", new { CalendarId = calendarId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// The id is a detail id: Events rows are removed by DetailId. The same order as
		/// ClearCalendar applies. The tombstone and the rule and exception deletes read
		/// EventDetails, so that row is deleted near the end.
		/// </summary>
		public void Delete(long id)
		{
			using (var connection = GetConnection())
			{
				connection.Execute("INSERT INTO public.\"EventDeleted\"" +
					"( \"CalendarId\",\"Uid\")" +
					" SELECT \"CalendarId\",\"Uid\" FROM public.\"EventDetails\" where \"Id\"=:eventId AND \"Uid\" is not null;" +
				  " DELETE FROM public.\"EventDirectories\" where \"EventId\"=:eventId;" +
				  " DELETE FROM public.\"EventParticipants\" where \"EventId\"=:eventId;" +
				   "DELETE FROM public.\"EventExceptions\" where \"FromRecurringId\" IN(SELECT \"RecurringId\" FROM public.\"EventDetails\" where \"Id\"=:eventId AND \"RecurringId\" is not null);;" +
				  "DELETE FROM public.\"EventRecurring\" where \"Id\" IN(SELECT \"RecurringId\" FROM public.\"EventDetails\" where \"Id\"=:eventId AND \"RecurringId\" is not null);" +
				  " DELETE FROM public.\"EventAttending\"  where \"EventId\"=:eventId;" +
				  " DELETE FROM public.\"EventDetails\"where \"Id\" =:eventId;" +
				  " DELETE FROM public.\"Events\" where \"DetailId\"=:eventId", new { eventId = id }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Returns the shared categories, which have a null UserId, together with the given user's
		/// own categories.
		/// </summary>
		public List<EventCategory> GetCategories(int userId)
		{
			var query = @"SELECT ""Id"" ,""Name"" ,""Order"" ,""IconId"" ,""Timestamp"",""Color"" FROM public.""EventCategories"" WHERE ""UserId"" is NULL OR ""UserId""=:userId";

			using (var connection = GetConnection())
			{
				return connection.Query<EventCategory>(query, new { userId = userId }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Unlike Get(long), this inner-joins Events, so a detail without any occurrence returns
		/// null. It also selects entity."Id" as EventId, so SingleId is filled. If a detail has
		/// several Events rows, FirstOrDefault takes whichever comes first, since there is no ORDER
		/// BY.
		/// </summary>
		public Event GetOneTime(long eventId)
		{
			var condition = new List<string>(); //where
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add(":id", eventId);
				condition.Add("(ed.\"Id\"=:id)");

				var where = SqlHelper.GetWhere(condition);
				var sql = String.Format(@"SELECT ed.""Timestamp"",ed.""TimeZoneId"",ed.""EndTimeZoneId"",ed.""IsAllDay"",ed.""ParentId"",ed.""Uid"" ,entity.""Id"" as EventId, ed.""Id"" ,ed.""OwnerId"" ,entity.""Date"",er.""StartDate"",er.""EndDate"",ed.""Id"" as ""DetailId"" ,ed.""CalendarId"" ,ed.""Type"" ,entity.""Status"" ,ed.""DurationInSeconds"" ,ed.""Description""  ,ed.""Address""  ,ed.""GeoId"" ,entity.""LastModificationDate"",ed.""Name"" ,ed.""IsPrivate"" ,ed.""HasMaterials"" ,ed.""ExternalId"" ,er.""Id"" as RecurringId,er.""Interval"" as RecurringInterval ,er.""Hours"" as Hours,er.""Minutes"" as Minutes ,er.""Seconds"" as Seconds ,er.""DayNumber"" as RecurringDayNumber ,er.""MonthNumber"" as RecurringMonthNumber ,er.""WeekNumber"" as RecurringWeekNumber ,er.""DayOfWeek"" as RecurringDayOfWeek ,ec.""Id"" as CategoryId ,ec.""Name"" as CategoryName ,ec.""Order"" as CategoryOrder ,ec.""IconId"" as CategoryIconId, ed.""OrganizerId"" FROM ""EventDetails"" AS ed   INNER JOIN public.""Events"" AS entity   ON ed.""Id""=entity.""DetailId""  INNER JOIN public.""Calendars"" AS c  ON c.""Id""=ed.""CalendarId""  LEFT JOIN public.""EventCategories"" AS ec  ON ec.""Id""=ed.""CategoryId""   LEFT JOIN public.""EventRecurring"" AS er  ON er.""Id""=ed.""RecurringId""  {0}", where);

				return connection.Query<EventInternal>(sql, parameters, commandType: CommandType.Text)
								.Select(Map).FirstOrDefault();
			}
		}

		/// <summary>
		/// Left-joins Events, so a detail with no occurrence is still returned, with Date and
		/// Status left at their defaults. Save(EventDetail) relies on this to check the owner
		/// before updating.
		/// </summary>
		public Event Get(long eventId)
		{
			var condition = new List<string>(); //where
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add(":id", eventId);
				condition.Add("(ed.\"Id\"=:id)");

				var where = SqlHelper.GetWhere(condition);
				var sql = String.Format(@"SELECT ed.""Timestamp"",c.""TimeZoneId"" as ""CalendarTimeZoneId"" ,ed.""TimeZoneId"",ed.""EndTimeZoneId"",ed.""IsAllDay"", ed.""IsFree"", ed.""ParentId"", ed.""Uid"" ,ed.""Id"" ,ed.""OwnerId"" ,entity.""Date"",er.""StartDate"",er.""EndDate"",ed.""Id"" as ""DetailId"" ,ed.""CalendarId"" ,ed.""Type"" ,entity.""Status"" ,ed.""DurationInSeconds"" ,ed.""Description""  ,ed.""Address""  ,ed.""GeoId"",ed.""HasParticipant"" ,ed.""LastModificationDate"",ed.""Name"" ,ed.""IsPrivate"" ,ed.""HasMaterials"" ,ed.""ExternalId"",ed.""Sequence"" ,er.""Id"" as RecurringId,er.""Interval"" as RecurringInterval ,er.""Hours"" as Hours,er.""Minutes"" as Minutes ,er.""Seconds"" as Seconds ,er.""DayNumber"" as RecurringDayNumber ,er.""MonthNumber"" as RecurringMonthNumber,er.""Count"" ,er.""WeekNumber"" as RecurringWeekNumber ,er.""DayOfWeek"" as RecurringDayOfWeek ,ec.""Id"" as CategoryId ,ec.""Name"" as CategoryName ,ec.""Order"" as CategoryOrder ,ec.""IconId"" as CategoryIconId, ed.""OrganizerId"" FROM ""EventDetails"" AS ed   LEFT JOIN public.""Events"" AS entity   ON ed.""Id""=entity.""DetailId""  INNER JOIN public.""Calendars"" AS c  ON c.""Id""=ed.""CalendarId""  LEFT JOIN public.""EventCategories"" AS ec  ON ec.""Id""=ed.""CategoryId""   LEFT JOIN public.""EventRecurring"" AS er  ON er.""Id""=ed.""RecurringId""  {0}", where);

				return connection.Query<EventInternal>(sql, parameters, commandType: CommandType.Text)
								.Select(Map).FirstOrDefault();
			}
		}

		/// <summary>
		/// Inserts the link only if that event and document pair is not already present, so calling
		/// this twice adds one row. The HasMaterials flag is not touched; UpdateHasMaterial sets
		/// it.
		/// </summary>
		public void AddMaterial(long documentId, long eventId)
		{
			using (var connection = GetConnection())
			{
				connection.Execute(@"INSERT INTO public.""EventMaterials"" (""EventId"" ,""DocumentId"") SELECT  :EventId ,:DocumentId  WHERE not EXISTS(SELECT ""Id"" FROM public.""EventMaterials""   WHERE ""EventId""=:EventId  AND ""DocumentId""=:DocumentId)"
						, new { DocumentId = documentId, EventId = eventId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// After deleting the link, the trailing SELECT returns the Id of any material still
		/// attached to the event. The result is therefore true while the event still has at least
		/// one material, and false once none remain.
		/// </summary>
		public bool DeleteMaterial(long documentId, long eventId)
		{
			using (var connection = GetConnection())
			{
				var scalar =
					connection.ExecuteScalar<long?>(@"DELETE FROM public.""EventMaterials"" WHERE ""EventId""=:EventId  AND ""DocumentId""=:DocumentId;  SELECT ""Id"" FROM public.""EventMaterials""  WHERE ""EventId""=:EventId;"
										 , new { EventId = eventId, DocumentId = documentId }, commandType: CommandType.Text);
				return scalar != null;
			}
		}

		/// <summary>
		/// This is the only method shown here that changes an existing detail's Uid, since the
		/// UPDATE in Save leaves Uid unchanged.
		/// </summary>
		public void UpdateUid(long id, string uid)
		{
			var parametr = new { id = id, uid = uid };
			using (var connection = GetConnection())
			{
				connection.Execute(@"UPDATE public.""EventDetails""  SET""Uid"" = :uid  WHERE ""Id""=:id"
						, parametr, commandType: CommandType.Text);
			}
		}

		public void UpdateHasMaterial(long eventId, bool hasMaterial)
		{
			var parametr = new { eventId = eventId, hasMaterial = hasMaterial };
			using (var connection = GetConnection())
			{
				connection.Execute(@"UPDATE public.""EventDetails""  SET""HasMaterials"" = :hasMaterial  WHERE ""Id""=:eventId"
						, parametr, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Returns the document ids linked to the event; the list is empty if none are linked.
		/// </summary>
		public List<long> GetMaterials(long eventId)
		{
			using (var connection = GetConnection())
			{
				return connection.Query<long>(@"SELECT  ""DocumentId""  FROM public.""EventMaterials""  where ""EventId""=:eventId", new { eventId = eventId }
						, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Does nothing for a null or empty id list.
		/// </summary>
		public void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes)
		{
			if (!ids.FastAny())
				return;
			// The ids are inlined into the IN list, and only rows of the given entity type are
			// removed. EventAttending and the HasParticipant flag are left unchanged.
			var sids = string.Join(",", ids);
			var query = "DELETE FROM public.\"EventParticipants\" ep  " +
					string.Format("WHERE ep.\"EventId\"={0} AND  ( (ep.\"EntityId\" IN ({1}) AND ep.\"EntityType\"={2})  )", eventId, sids, (int)entityTypes);
			using (var connection = GetConnection())
			{
				connection.Execute(query, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Returns every stored participant of the event; SaveParticipants compares the new list
		/// against this.
		/// </summary>
		public List<EventParticipant> GetParticipants(long eventId)
		{
			using (var connection = GetConnection())
			{
				return connection.Query<EventParticipant>(@"SELECT ""Id"", ""EventId"" ,""EntityId"" ,""EntityType"",""Visit"",""AccessType"" FROM public.""EventParticipants"" AS ep  WHERE ep.""EventId""=:eventId"
						, new { eventId = eventId }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Returns the rows in which one contact takes part in any of the listed events. An empty
		/// list returns an empty result without a query, while a null list makes Any() throw
		/// ArgumentNullException.
		/// </summary>
		public List<EventParticipant> GetParticipants(List<long> eventIds, long contactId)
		{
			if (!eventIds.Any())
				return new List<EventParticipant>();

			var query = "SELECT  \"Id\",\"EventId\" ,\"EntityId\" ,\"EntityType\",\"Visit\",\"AccessType\"  FROM public.\"EventParticipants\" AS ep  WHERE ep.\"EventId\" IN (" + string.Join(",", eventIds) + ") and \"EntityId\"=:contactId AND \"EntityType\"=:type";
			using (var connection = GetConnection())
			{
				return connection.Query<EventParticipant>(query, new { contactId = contactId, type = (int)EntityTypes.Contact }, commandType: CommandType.Text).ToList();
			}

		}

		/// <summary>
		/// Returns the Contact-type participation rows, across all events, for the given contact
		/// ids; an empty list returns at once.
		/// </summary>
		public List<EventParticipant> GetParticipants(List<long> contactIds)
		{
			if (!contactIds.Any())
				return new List<EventParticipant>();

			var query = "SELECT  \"Id\",\"EventId\" ,\"EntityId\" ,\"EntityType\",\"Visit\",\"AccessType\"  FROM public.\"EventParticipants\" AS ep  WHERE ep.\"EntityId\" IN (" + string.Join(",", contactIds) + ")  AND \"EntityType\"=:type";
			using (var connection = GetConnection())
			{
				return connection.Query<EventParticipant>(query, new { type = (int)EntityTypes.Contact }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Updates the detail and every Events row with that DetailId together. ClearCalendar
		/// deletes Events by their own CalendarId, so the two must stay in step.
		/// </summary>
		public void ChangeCalendar(long calendarId, long eventId)
		{
			var parameters = new { Id = eventId, CalendarId = calendarId };
			using (var connection = GetConnection())
			{
				connection.Execute(@"UPDATE public.""EventDetails""  SET ""CalendarId"" = :calendarId WHERE ""Id""=:Id;
					UPDATE public.""Events""  SET ""CalendarId"" = :calendarId WHERE ""DetailId""=:Id", parameters, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Moves the event to another calendar and owner; its Events rows move to that calendar too.
		/// </summary>
		public void ChangeOwner(long calendarId, long eventId, long ownerId)
		{
			// Events.OwnerId, which Save(Event) sets at insert, is not part of this update.
			var parameters = new { Id = eventId, CalendarId = calendarId, OwnerId = ownerId };
			using (var connection = GetConnection())
			{
				connection.Execute(@"UPDATE public.""EventDetails""  SET ""CalendarId"" = :calendarId,""OwnerId"" = :ownerId WHERE ""Id""=:Id;
					UPDATE public.""Events""  SET ""CalendarId"" = :calendarId WHERE ""DetailId""=:Id", parameters, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Returns null when no participant row has this id.
		/// </summary>
		public EventParticipant GetParticipant(long id)
		{
			var query = @"SELECT ""Id"", ""EventId"" ,""EntityId"" ,""EntityType"",""Visit"",""AccessType"" FROM public.""EventParticipants"" AS ep  WHERE ep.""Id""=:id";

			using (var connection = GetConnection())
			{
				return connection.Query<EventParticipant>(query, new { id }, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		/// <summary>
		/// Moves every Contact-type participant row from contact id to newId, across all events.
		/// Rows of other entity types that share the numeric id are untouched.
		/// </summary>
		public void UpdateParticipantContacts(long id, long newId)
		{
			var sql = string.Format(@"UPDATE public.""EventParticipants"" SET ""EntityId"" = :newId WHERE ""EntityId"" = :id AND ""EntityType"" = {0}", (int)EntityTypes.Contact);

			using (var connection = GetConnection())
			{
				connection.Query(sql, new { newId, id }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Maps the columns straight onto EventDetail by name, so the nested Category and Recurring
		/// objects are not built here. Unlike Get(uid, ownerId), which uses LIMIT 1,
		/// QuerySingleOrDefault throws if more than one row matches uid and owner.
		/// </summary>
		public EventDetail GetEventDetail(string uid, long ownerId)
		{
			using (var connection = GetConnection())
			{
				return connection.QuerySingleOrDefault<EventDetail>(@"SELECT ed.""Id"", ed.""OwnerId"", ed.""ParentId"", ed.""CalendarId"", ed.""CategoryId"", ed.""RecurringId"", ed.""Type"", ed.""Name"", ed.""ExternalId"", ed.""Description"", ed.""DurationInSeconds"", ed.""Place"", ed.""Address"",ed.""GeoId"", ed.""IsExchangeEvent"", ed.""IsPrivate"", ed.""HasMaterials"", ed.""HasParticipant"", ed.""Uid"", ed.""IsAllDay"",ed.""TimeZoneId"", ed.""EndTimeZoneId"", ed.""Sequence"" FROM public.""EventDetails"" ed where ed.""Uid"" = :uid AND ed.""OwnerId"" = :ownerId", new { uid = uid, ownerId = ownerId });
			}
		}

		/// <summary>
		/// Opens the connection through the session-context overload of GetConnection. Unlike the
		/// uid overload, this query also selects OrganizerId.
		/// </summary>
		public EventDetail GetEventDetail(long eventId, ISessionContext sessionContext)
		{
			using (var connection = GetConnection(sessionContext))
			{
				return connection.QuerySingleOrDefault<EventDetail>(@"SELECT ed.""Id"", ed.""OwnerId"", ed.""ParentId"", ed.""CalendarId"", ed.""CategoryId"", ed.""RecurringId"", ed.""Type"", ed.""Name"", ed.""ExternalId"", ed.""Description"", ed.""DurationInSeconds"", ed.""Place"", ed.""Address"",ed.""GeoId"", ed.""IsExchangeEvent"", ed.""IsPrivate"", ed.""HasMaterials"", ed.""HasParticipant"", ed.""Uid"", ed.""IsAllDay"",ed.""TimeZoneId"", ed.""EndTimeZoneId"", ed.""Sequence"", ed.""OrganizerId"" FROM public.""EventDetails"" ed where ed.""Id"" = :eventId", new { eventId = eventId });
			}
		}

	}
}
