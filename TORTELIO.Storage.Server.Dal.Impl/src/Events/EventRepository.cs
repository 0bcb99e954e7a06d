/*
 * Reads and writes calendar events in SQL Server through Dapper, using three linked row kinds: an
 * EventDetails row holding an event's data, optional EventRecurring series rows, and Events rows
 * that point at a detail through DetailId. Each public method gets its own connection from
 * GetConnection inside a using block, runs one SQL batch, and maps rows back to contract models.
 * List queries build their WHERE text from fragment lists and a DynamicParameters bag filled by
 * FillCondition, then map EventInternal rows through Map and MapDetails. Participants, materials
 * and per-user customizations live in side tables keyed by the detail id, and the delete methods
 * clear those tables along with the detail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;
using static Dapper.SqlMapper;


namespace TORTELIO.Storage.Server.Dal.Impl.Events
{
	/// <summary>
	/// Repository for events, their details, recurring series, participants, materials and per-user
	/// customizations. Recurring rows are saved through the injected IEventRecurringRepository; the
	/// class writes the rest itself.
	/// </summary>
	public sealed class EventRepository : RepositoryBase, IEventRepository
	{
		/// <summary>
		/// Used only by Save(EventDetail) to store the series before the detail row points at it.
		/// </summary>
		readonly IEventRecurringRepository _eventRecurringRepository;
		/// <summary>
		/// The base class is given the storage connection name constant, and GetConnection is
		/// assumed to open connections for it.
		/// </summary>
		public EventRepository (IEventRecurringRepository eventRecurringRepository) : base (ConstsRepositories.R7StorageServerConnection)
		{
			_eventRecurringRepository = eventRecurringRepository;
		}
		/// <summary>
		/// Looks up the detail id for a uid within one owner's events. A null or empty uid returns
		/// 0 without a query, and FirstOrDefault on a long sequence also gives 0 when nothing
		/// matches, so 0 means "not found" in both cases.
		/// </summary>
		public long Get (string uid, long ownerId)
		{
			if (string.IsNullOrEmpty (uid)) {
				return 0;
			}
			var sql = "SELECT ed.[Id]  FROM [EventDetails] ed  WHERE ed.[Uid]=@uid AND ed.[OwnerId]=@ownerId";
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters ();
				p.Add ("@uid", uid);
				p.Add ("@ownerId", ownerId);
				return connection.Query<long> (sql, p, commandType: CommandType.Text).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Reports whether any detail row carries this external id, across all owners. A null or
		/// empty id is treated as not existing and skips the query.
		/// </summary>
		public bool IsExists (string externalId)
		{
			if (string.IsNullOrEmpty (externalId)) {
				return false;
			}
			var sql = "SELECT ed.[Id]  FROM [EventDetails] ed  with(nolock) WHERE ed.[ExternalId]=@ExternalId ";
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters ();
				p.Add ("@externalId", externalId);
				return connection.Query<long> (sql, p, commandType: CommandType.Text).Any ();
			}
		}

		/// <summary>
		/// Lists events matching the request. Rows come from Events joined to their detail and
		/// calendar; category and series are LEFT JOINed, so their columns are null when the event
		/// has none. The {0} placeholder receives the WHERE clause built below.
		/// </summary>
		public List<Contracts.Events.Event> Get (EventDataRequest request)
		{
			var sql = @"SELECT ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[ParentId],ed.[Uid],ed.[Id]
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId]
							  ,entity.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials] ,ed.[HasParticipant]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,er.[Count] as Count
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						
						  FROM [dbo].[Events] entity with(nolock)
						  INNER JOIN [EventDetails] ed  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";
			
			// FillCondition fills both the fragment list and the parameter bag, so they must be
			// created together before formatting the SQL.
			var condition = new List<string> ();
			var p = new DynamicParameters ();
			FillCondition (request, condition, p);
	
			var where = SqlHelper.GetWhere (condition, " AND ");
			var fsql = string.Format (sql, where);
			using (var connection = GetConnection ()) {
				// Each joined row maps to one Event, so a detail with several Events rows yields
				// several results.
				var selectEvents =  connection.Query<Dal.Events.EventInternal> (fsql, p, commandType: CommandType.Text);
				return selectEvents.Select (Map).ToList ();
			}
			
		}

		/// <summary>
		/// Turns an EventDataRequest into WHERE fragments that are later joined with AND. Calendar
		/// ids, the participation filter and event ids form a single OR group, so an event passes
		/// if it matches any of them. The date and text filters are then ANDed onto that group.
		/// </summary>
		static void FillCondition (EventDataRequest request, List<string> condition, DynamicParameters p)
		{
			var individuals = new List<string> ();
			// The calendar and event id lists are joined straight into IN (...) text. The FastAny
			// checks keep an empty list from producing IN (), which SQL Server rejects.
			if (request.CalendarIds.FastAny ()) {
				var ids = string.Join (",", request.CalendarIds);
				individuals.Add ($"ed.[CalendarId] IN ({ids})");
				// The participation check is added only together with a calendar filter. It widens
				// the OR group to events in other calendars where the user's contact takes part.
				if (request.IsCheckParticipation && request.User != null) {
					GetCondition (request, individuals, p);
				}
			}
			if (request.EventIds.FastAny ()) {
				var ids = string.Join (",", request.EventIds);
				individuals.Add ($"ed.[Id] IN ({ids})");
			}
			// The OR group is wrapped in parentheses so the later AND fragments apply to the whole
			// group.
			if (individuals.FastAny ()) {
				condition.Add ($"({string.Join (" OR ", individuals)})");
			}
			// Overlap test between the requested range and the event's series bounds. A row passes
			// if it has no bounds at all, if the series covers the start or the end of the range,
			// or if the series lies inside the range. Example: series 10..20 and request 5..25
			// fail the first two range tests but pass the third, because 10 > 5 and 25 >= 20.
			// Events with no series have null er columns, so they always pass.
			if (request.StartDate.HasValue && request.EndDate.HasValue) {
				p.Add ("@StartDate", request.StartDate);
				p.Add ("@EndDate", request.EndDate);
				condition.Add (
					@"((er.StartDate is null AND er.EndDate is null) OR ((er.StartDate is null OR er.StartDate <= @StartDate) AND (er.EndDate is null OR @StartDate<er.EndDate))
					OR  ((er.StartDate is null OR er.StartDate <= @EndDate) AND (er.EndDate is null OR @EndDate<er.EndDate))
					OR  ((er.StartDate is null OR er.StartDate > @StartDate) AND (er.EndDate is null OR @EndDate>=er.EndDate)))");
			} else if (request.StartDate.HasValue) {
				p.Add ("@StartDate", request.StartDate);
				// With only a start date, the series must end on or after it. Series without an
				// EndDate always pass.
				condition.Add ("(er.EndDate is null OR er.EndDate>=@StartDate)");
			} else if (request.EndDate.HasValue) {
				// With only an end date, the series must still be running at that date. For
				// example, a series ending on day 20 passes for EndDate day 15 and fails for day
				// 25.
				p.Add ("@EndDate", request.EndDate);
				condition.Add ("(er.EndDate is null OR er.EndDate>=@EndDate)");
			}
		
			// The search text is passed as a parameter and wrapped in % on the SQL side, so it
			// matches anywhere in the name, the description, or the full name of any contact
			// taking part.
			if (!string.IsNullOrEmpty (request.Query)) {
				p.Add ("@like", request.Query);
				// The EXISTS fragment ends with an extra closing parenthesis that closes the group
				// opened in the fragment built below. Keep the two in step when editing either
				// one.
				var category = string.Format (@"(EXISTS (SELECT TOP 1 1 FROM [dbo].[EventParticipants] ep with(nolock)
							INNER JOIN [dbo].[Contacts] cont with(nolock) ON cont.Id= ep.[EntityId] AND cont.[FullName] like '%'+@like+'%'
								WHERE ep.EventId=ed.id AND ep.[EntityType]={0})))", (int)EntityTypes.Contact);
				condition.Add ($"(ed.[Name] like '%'+@like+'%' OR ed.[Description] like '%'+@like+'%' OR {category}");
			
			}
		}

		/// <summary>
		/// Adds the participation fragment: an event counts when it is outside AvailableCalendarIds
		/// (if that list is given), has HasParticipant set, and lists the user's contact as a
		/// Contact participant. The caller checks that User is not null before calling.
		/// </summary>
		static void GetCondition (EventDataRequest request, List<string> condition, DynamicParameters p)
		{
			var user = request.User;
			p.Add ("@userId", user.Id);
			p.Add ("@contactId", user.ContactId);
			const EntityTypes entityType = EntityTypes.Contact;
			var filter = new List<string> ();
			var availableCalendarsIds = string.Empty;
			if (request.AvailableCalendarIds.FastAny ()) {
				var ids = string.Join (",", request.AvailableCalendarIds);
				// The trailing AND lets this prefix sit directly in front of the HasParticipant
				// test. When the list is empty, the prefix is empty and events from any calendar
				// qualify.
				availableCalendarsIds = $"ed.[CalendarId] NOT IN ({ids}) AND ";
			}
			filter.Add ("(" + availableCalendarsIds + " ed.[HasParticipant]=1 AND\t\t\t\t\t EXISTS ( SELECT top 1 1 FROM [dbo].[EventParticipants] AS ep " +
				$" WHERE ep.[EventId]=ed.[Id] AND  (ep.[EntityId]=@contactId AND ep.[EntityType]={(int)entityType}) ))");
		
			condition.Add ($"({string.Join (" OR ", filter)})");
		}
		/// <summary>
		/// Lists event details that belong to a recurring series, one per detail rather than per
		/// Events row. It starts from EventRecurring, so details without a series never appear.
		/// This query also returns the calendar's time zone as CalendarTimeZoneId.
		/// </summary>
		public List<EventDetail> GetRecurring(EventDataRequest request) {
			var sql = @"SELECT ed.[Timestamp],c.[TimeZoneId] as[CalendarTimeZoneId],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[LastModificationDate],ed.[Uid],ed.[Id]
							  ,ed.[OwnerId],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId]
							  ,ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials] ,ed.[HasParticipant]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek,er.[Count]
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						
						  FROM [dbo].[EventRecurring] er with(nolock)
						  INNER JOIN [EventDetails] ed  with(nolock) ON ed.RecurringId=er.[Id]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  {0}";
			
			var condition = new List<string> ();
		
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters ();
				// FillCondition's date fragments refer to the er alias, which this query also
				// defines, so the same filters apply here.
				FillCondition (request, condition, p);
	
				var where = SqlHelper.GetWhere (condition, " AND ");
				var fsql = string.Format (sql, where);
				var selectEvents =  connection.Query<Dal.Events.EventInternal>(fsql, p, commandType: CommandType.Text);
				return selectEvents.Select(MapDetails).ToList();
			}
		}

		/// <summary>
		/// Wraps the detail mapping in an Event. Id comes from DetailId, so an Event is identified
		/// by its detail id. SingleId comes from an EventId column, which of the shown queries only
		/// GetOneTime selects.
		/// </summary>
		static Contracts.Events.Event Map (Dal.Events.EventInternal x)
		{
			var detail = MapDetails (x);

			return new Contracts.Events.Event
			{
				Id = x.DetailId,
				Status = x.Status,
				LastModificationDate = x.LastModificationDate,
				Date = x.Date,
				Details = detail,
				SingleId = x.EventId
			};
		}

		/// <summary>
		/// Builds an EventDetail from a flat row. Category and Recurring are created only when
		/// their id columns are non-null, that is, when the LEFT JOIN found a row. Otherwise they
		/// stay null.
		/// </summary>
		static EventDetail MapDetails (Dal.Events.EventInternal x)
		{
			EventCategory category = null;
			if (x.CategoryId.HasValue) {
				category = new EventCategory {
					Id = x.CategoryId.Value,
					Name = x.CategoryName,
					Order = x.CategoryOrder,
					IconId = x.CategoryIconId
				};
			}

			var detail = new EventDetail {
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
				TimeZoneId = x.TimeZoneId,
				EndTimeZoneId = x.EndTimeZoneId,
				Timestamp = x.Timestamp,
			};
			// Any series field that the running query does not select keeps its default value. For
			// example, Count is not selected by GetOneTime.
			if (x.RecurringId.HasValue) {
				detail.Recurring = new EventRecurring
				{
					EndDate = x.EndDate,
					StartDate = x.StartDate,
					Id = x.RecurringId.Value,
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
			return detail;
		}
		/// <summary>
		/// Inserts a new detail when Id is 0 and returns it with the new identity. Otherwise it
		/// updates the existing row and returns the same instance. The update text grows step by
		/// step, so only the statements added here run.
		/// </summary>
		public EventDetail Save (EventDetail data)
		{
			var fsql = @"UPDATE [dbo].[EventDetails]
					   SET [TimeZoneId]=@TimeZoneId,[EndTimeZoneId]=@EndTimeZoneId,[IsAllDay]=@IsAllDay,[ParentId]=@ParentId
						  ,[Type] = @Type, [Name]=@name
						  ,[DurationInSeconds] = @DurationInSeconds
						  ,[Description] = @Description
						  ,[Address] = @Address,[Place] = @Place
						  ,[GeoId] = @GeoId
						  ,[LastModificationDate] = getutcdate()
						  ,[IsPrivate] = @IsPrivate
						  ,[ExternalId] = @ExternalId
					 WHERE [Id]=@Id;";
			// Existing events are checked for ownership first. When the caller is not the owner,
			// only a per-user category customization is stored and none of the detail fields
			// change.
			if (data.Id != 0) {
				var eventDetail = Get (data.Id);
				var owner = eventDetail.Details.OwnerId;
				if (owner != data.CurrentUserId) {
					return SaveCustomization (data);
				}

				// Only the owner's save changes the shared CategoryId. A missing category is
				// written as 0.
				fsql += @"UPDATE [dbo].[EventDetails] SET [CategoryId]=@categoryId
					   WHERE [Id]=@Id;";
			}
			if (data.Recurring != null) {
				// The series is saved before the detail SQL runs, so its id is available to both
				// the insert and the RecurringId update.
				data.Recurring = _eventRecurringRepository.Save (data.Recurring);
				fsql += @"UPDATE [dbo].[EventDetails] SET [RecurringId]=@RecurringId
					   WHERE [Id]=@Id;";
			}

			// New or legacy details without a uid get a fresh GUID string before the insert.
			if (string.IsNullOrEmpty (data.Uid)) {
				data.Uid = Guid.NewGuid ().ToString ();
			}

			// HasParticipant is derived from the participant list, not taken from the caller. The
			// participant rows themselves are written separately by SaveParticipants.
			data.HasParticipant = data.Participants.FastAny();
			var insertSql = @"INSERT INTO [dbo].[EventDetails]
					   ([TimeZoneId],[EndTimeZoneId],[IsAllDay],[Uid],[OwnerId],[ParentId]
					   ,[CalendarId]
					   ,[CategoryId]
					   ,[RecurringId]
					   ,[Type]
					   ,[Name]
					   ,[ExternalId]
					   ,[Description]
					   ,[DurationInSeconds]
					   ,[Place]
					   ,[Address]
					   ,[GeoId]
					   ,[IsPrivate]
					   ,[HasMaterials],[HasParticipant])
				 VALUES
					   (@TimeZoneId,@EndTimeZoneId,@IsAllDay,@Uid,@OwnerId,@ParentId
					   ,@CalendarId,@CategoryId
					   ,@RecurringId
					   ,@Type
					   ,@Name
						,@ExternalId
						,@Description
					   ,@DurationInSeconds
					   ,@Place
					   ,@Address
					   ,@GeoId
					   ,@IsPrivate
					   ,@HasMaterials,@HasParticipant
					   );
			        select @@identity;";
		
			// Single anonymous parameter object shared by the insert and update SQL.
			var p = new {
				data.Id,
				data.Name,
				data.IsAllDay,
				categoryId = data.Category?.Id ?? 0,
				recurringId = data.Recurring?.Id,
				data.Address,
				data.ExternalId,
				data.Description,
				data.DurationInSeconds,
				data.Place,
				data.HasMaterials,
				Type=(int)data.Type,
				data.GeoId,
				data.CalendarId,
				data.IsPrivate,
				data.OwnerId,
				data.ParentId,
				data.HasParticipant,
				data.Uid,
				data.TimeZoneId,
				data.EndTimeZoneId
			};

			// The using covers the whole if/else statement, so the connection is disposed after
			// whichever branch runs.
			using (var connection = GetConnection())
			if (data.Id == 0) {
				// The insert batch ends with select @@identity, which ExecuteScalar returns as the
				// new detail id.
				data.Id =  connection.ExecuteScalar<long> (insertSql, p, commandType: CommandType.Text);
			} else {
				connection.Execute (fsql, p, commandType: CommandType.Text);
			
			}
			return data;
		}

		/// <summary>
		/// Records a non-owner's category choice for an event. The batch first inserts a (EventId,
		/// UserId) row only if none exists, then updates it, so repeated saves leave one row per
		/// user and event. A null category is stored as 0.
		/// </summary>
		EventDetail SaveCustomization (EventDetail data)
		{
			var insertcustomizationSql = @"WHERE NOT EXISTS (SELECT top 1 1 FROM [dbo].[EventCustomization] as ec WHERE ec.[EventId]=@eventId AND ec.[UserId]=@userId)";
			var sql = @"INSERT INTO [dbo].[EventCustomization]
								([EventId], [UserId], [CategoryId])
								SELECT @eventId, @userId, @categoryId "+ insertcustomizationSql + ";";

			sql += @"UPDATE [dbo].[EventCustomization]
					   SET [EventId]=@eventId, [UserId]=@userId, [CategoryId]=@categoryId
					   WHERE [EventId]=@eventId AND [UserId]=@userId;";
			var parameters = new {
				eventId = data.Id,
				userId = data.CurrentUserId,
				categoryId = data.Category?.Id ?? 0
			};
			
			using (var connection = GetConnection ())
			{
				connection.Execute(sql, parameters);
				return data;
			}
		
			
		}

		/// <summary>
		/// Returns the customizations a user has for the given event ids. Ids are joined into the
		/// IN list as numbers; an empty list is rejected up front with an ArgumentException.
		/// </summary>
		public List<EventCustomization> GetCustomizations (List<long> ids, long userId)
		{
			if (!ids.FastAny ()) {
				throw new ArgumentException ("Ids can't be empty");
			}
			var whereIds = "WHERE [EventId] IN (" + string.Join (',', ids) + ") AND [UserId]=@userId";
			var sql = @"SELECT [EventId]
								   ,[UserId]
								   ,[CategoryId] FROM [dbo].[EventCustomization] " + whereIds;
			
			using (var connection = GetConnection ())
			{
				return connection.Query<EventCustomization>(sql, new {userId}).ToList ();
			}
		}

		/// <summary>
		/// Removes a user's customization for one event. If no row matches, nothing happens.
		/// </summary>
		public void DeleteCustomization (long eventId, long userId)
		{
			var sql = @"DELETE FROM [dbo].[EventCustomization]
								WHERE [EventId]=@eventId AND [UserId]=@userId;";
			
			using (var connection = GetConnection())
				connection.Execute(sql, new {eventId, userId});
		}

		public List<EventDeleted> GetDeletedEvents (long calendarId, DateTime? time = null)
		{
			var individuals = new List<string>();
			individuals.Add("[CalendarId]=@calendarId");
			if (time != null) {
				individuals.Add("[LastModificationDate]>=@time");
			}
			var sql = @"SELECT  [Id],[CalendarId],[Uid],[LastModificationDate] FROM [dbo].[EventDeleted] {0}";
		
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters ();
				p.Add("@calendarId", calendarId);
				p.Add("@time", time);
				var where = SqlHelper.GetWhere (individuals, " AND ");
				var fsql = string.Format (sql, where);
				return connection.Query<EventDeleted>(fsql, p, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Opens a connection and delegates to the overload that takes it.
		/// </summary>
		public void SaveParticipants (EventDetail data)
		{
			using (var connection = GetConnection ()) {
				SaveParticipants (data, connection);
			}
		}

		/// <summary>
		/// Identity key for a participant. For example, EntityId 42 of type Contact gives
		/// "42_Contact", because the enum is formatted by name.
		/// </summary>
		static string GetKey (EventParticipant x)
		{
			return $"{x.EntityId}_{x.EntityType}";
		}

		/// <summary>
		/// Brings the stored participant rows in line with data.Participants. It first updates
		/// HasParticipant, then upserts every incoming participant, and finally deletes stored ones
		/// that are no longer in the list.
		/// </summary>
		void SaveParticipants (EventDetail data, IDbConnection connection)
		{
			
			var participants = data.Participants;
			var hasParticipants = data.Participants.FastAny ();
			var updateEventSql = @"UPDATE [dbo].[EventDetails] SET [HasParticipant]=@HasParticipant  WHERE [Id]=@Id";
			connection.Execute (updateEventSql, new {HasParticipant = hasParticipants, data.Id});
			if (hasParticipants) {
				// Existing rows are read through GetParticipants, which opens its own connection.
				// The lookup dictionary is keyed by GetKey, so two incoming participants with the
				// same entity and type make ToDictionary throw.
				var source = GetParticipants (data.Id);
				var dest = data.Participants.ToDictionary (GetKey);
				var removeSql = new List<string> ();
				foreach (var x in source) {
					var key = GetKey (x);
					if (!dest.ContainsKey (key)) {
						removeSql.Add ($"DELETE FROM  [dbo].[EventParticipants] WHERE [EventId]={data.Id} AND [EntityId]={x.EntityId} AND [EntityType]={(int)x.EntityType};");
						// A removed Contact participant also loses its attendance row for this
						// event.
						if (x.EntityType == EntityTypes.Contact) {
							removeSql.Add ($"DELETE FROM [dbo].[EventAttending]  where [EventId] ={data.Id} AND [ContactId]={x.EntityId};");
						}
					}
				}

				foreach (var newPr in participants) {
					// The event id is copied into each incoming participant object, so the
					// caller's list reflects the stored event.
					newPr.EventId = data.Id;
					var p = new 
					{
						EventId = data.Id,
						newPr.EntityId,
						EntityType = (int)newPr.EntityType,
						Visit = (int?)newPr.Visit,
						AccessType = (int)newPr.AccessType
					};
					// Update first, then insert only when no row exists. This sets Visit and
					// AccessType for both existing and new participants in one batch.
					var sql = @"UPDATE [dbo].[EventParticipants] SET [Visit]=@Visit,[AccessType]=@AccessType
									WHERE [EventId]=@EventId
								   AND [EntityId]=@EntityId
								   AND [EntityType]=@EntityType;
						INSERT INTO [dbo].[EventParticipants]
								   ([EventId]
								   ,[EntityId]
								   ,[EntityType],[Visit],[AccessType])
							 SELECT
								   @EventId
								   ,@EntityId
								   ,@EntityType,@Visit,@AccessType
										WHERE Not EXISTS(SELECT top 1 1 FROM  [dbo].[EventParticipants] with(nolock) WHERE [EventId]=@EventId
								   AND [EntityId]=@EntityId
								   AND [EntityType]=@EntityType);
						";
					connection.Execute (sql, p);
				}

				// Deletions run after the upserts as a single batch of statements.
				if (removeSql.FastAny ()) {
					var removestr = string.Join (" ", removeSql);
					connection.Execute (removestr);
				}
			}
			else
				connection.Execute ("DELETE FROM  [dbo].[EventParticipants] WHERE [EventId]=@EventId;" +
									"DELETE FROM [dbo].[EventAttending]  where [EventId] =@EventId;", new {EventId = data.Id});
		}

		/// <summary>
		/// Saves an Events row for a detail. Inserting copies the detail id, series id, calendar
		/// and owner from data.Details and returns the identity. Updating changes only Date and
		/// Status, so Details must be set in both cases.
		/// </summary>
		public Contracts.Events.Event Save (Contracts.Events.Event data)
		{
			var insertSql = @"INSERT INTO [dbo].[Events]
						   ([Date]
						   ,[OwnerId]
						   ,[CalendarId]
						   ,[DetailId]
						   ,[RecurringId]
						   ,[Status]
						   ,[LastModificationDate])
					 VALUES
						   (@Date
						   ,@OwnerId
						   ,@CalendarId
						   ,@DetailId
						   ,@RecurringId
						   ,@Status
						   ,GETUTCDATE());
			        select @@identity;";
			var fsql = @"UPDATE [dbo].[Events]
					   SET [Date] = @Date
						  ,[Status] = @Status
						  ,[LastModificationDate] = getutcdate()
					 WHERE [Id]=@Id";
			var p = new {
				data.Id,
				data.Date,
				recurringId = data.Details.Recurring?.Id,
				detailId = data.Details.Id,
				Status = (int)data.Status,
				calendarId = data.Details.CalendarId,
				ownerId = data.Details.OwnerId
			};
			using (var connection = GetConnection()) {
				if (data.Id == 0) {
					data.Id = connection.ExecuteScalar<long>(insertSql, p, commandType: CommandType.Text);
				} else {
					connection.Execute(fsql, p, commandType: CommandType.Text);
				}
			}
			return data;
		}
		/// <summary>
		/// Deletes a series together with the exception rows that point at it. Exceptions go first,
		/// in the same batch.
		/// </summary>
		public void DeleteRecurring (long recurringId)
		{
			var sql = @"DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] =@recurringId;DELETE FROM [dbo].[EventRecurring] where [Id]=@recurringId;";

			using (var connection = GetConnection ()) {
				connection.Execute (sql, new  { recurringId });
			}
		}

		/// <summary>
		/// Removes every event of a calendar. The uids are first copied into EventDirectories with
		/// the calendar id. The side tables are cleared through subqueries on EventDetails, so
		/// EventDetails must be deleted after them and Events last.
		/// </summary>
		public void ClearCalendar (long calendarId)
		{
			var query = @"INSERT INTO [dbo].[EventDirectories]( [CalendarId],[Uid]) SELECT [CalendarId],[Uid] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId AND [Uid] is not null;
                        DELETE FROM [dbo].[EventDirectories] where [EventId] IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId); 
						DELETE FROM [dbo].[EventParticipants] where [EventId] IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventRecurring] where [Id] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId AND [RecurringId] is not null);
						DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventAttending] where [EventId]  IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventDetails] where [CalendarId]=@calendarId; 
						DELETE FROM [dbo].[Events] where [CalendarId]=@calendarId";
			using (var connection = GetConnection())
				connection.Execute(query, new { calendarId });
		}

		/// <summary>
		/// Deletes one event by its detail id, following the same order as ClearCalendar: record
		/// the uid, clear the side tables and the series through subqueries on the detail, then
		/// delete the detail and any Events rows pointing at it.
		/// </summary>
		public void Delete (long id)
		{
			var sql = @"INSERT INTO [dbo].[EventDirectories]( [CalendarId],[Uid]) SELECT [CalendarId],[Uid] FROM [dbo].[EventDetails] where [Id]=@eventId AND [Uid] is not null;
                        DELETE FROM [dbo].[EventDirectories] where EventId=@eventId; 
						DELETE FROM [dbo].[EventParticipants] where EventId=@eventId;
						DELETE FROM [dbo].[EventRecurring] where [Id] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [Id]=@eventId AND [RecurringId] is not null); 
						DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [Id]=@eventId AND [RecurringId] is not null); 
						DELETE FROM [dbo].[EventAttending] where [EventId]=@eventId;
						DELETE FROM [dbo].[EventDetails] where [Id] =@eventId;	
						DELETE FROM [dbo].[Events] where [DetailId]=@eventId";
		
			using (var connection = GetConnection()) {
				connection.Execute (sql, new { eventId = id });
			}
		}

		/// <summary>
		/// Returns categories shared by everyone (UserId null) plus the ones belonging to this
		/// user.
		/// </summary>
		public List<EventCategory> GetCategories (int userId)
		{
			const string sql = @"SELECT [Id]
						  ,[Name]
						  ,[Order],[Color]
						  ,[IconId]
						  ,[Timestamp],[CustomerId],[UserId]
					  FROM [dbo].[EventCategories]  with(nolock) WHERE [UserId] is NULL OR [UserId]=@userId";
			using (var connection = GetConnection()) {
				return connection.Query<EventCategory>(sql, new { userId }, commandType: CommandType.Text).ToList();
			}
		}
		/// <summary>
		/// Loads one event by detail id together with its Events row id, which Map stores in
		/// SingleId. The Events table is INNER JOINed, so a detail with no Events row returns null.
		/// With several Events rows, the first one wins.
		/// </summary>
		public Contracts.Events.Event GetOneTime (long eventId)
		{
			var sql = @"SELECT ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[Uid],ed.[Id],entity.Id as EventId
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId],ed.[HasParticipant]
							  ,entity.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						  FROM [EventDetails] ed  with(nolock)
						  INNER JOIN [dbo].[Events] entity  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";
			var condition = new List<string> ();
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters();
				p.Add("@id", eventId);
				condition.Add("(ed.Id=@id)");
				var where = SqlHelper.GetWhere (condition, " AND ");
				var fsql = string.Format (sql, where);
				var events = connection.Query<Dal.Events.EventInternal> (fsql, p, commandType: CommandType.Text);
				return events.Select(Map).FirstOrDefault ();
			}
		}
		/// <summary>
		/// Loads one event by detail id. Events is LEFT JOINed here, so a detail without an Events
		/// row is still returned, with Date and Status at their defaults. LastModificationDate is
		/// taken from the detail, not from the Events row.
		/// </summary>
		public Contracts.Events.Event Get (long eventId)
		{
			var sql = @"SELECT  ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[ParentId],ed.[Uid],ed.[Id]
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId],ed.[HasParticipant]
							  ,ed.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval,er.[Count] as Count
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						  FROM [EventDetails] ed  with(nolock)
						  LEFT JOIN [dbo].[Events] entity  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";
			var condition = new List<string> ();
			using (var connection = GetConnection ()) {
				var p = new DynamicParameters();
				p.Add("@id", eventId);
				condition.Add("(ed.Id=@id)");
				var where = SqlHelper.GetWhere (condition, " AND ");
				var fsql = string.Format (sql, where);
				var events = connection.Query<Dal.Events.EventInternal> (fsql, p, commandType: CommandType.Text);
				return events.Select(Map).FirstOrDefault ();
			}
		}


		/// <summary>
		/// Links a document to an event unless the pair already exists, so repeated calls add
		/// nothing.
		/// </summary>
		public void AddMaterial (long documentId, long eventId)
		{
			var insertDeatail = @"INSERT INTO [dbo].[EventMaterials]
					   ([EventId]
					   ,[DocumentId])
				 SELECT 
					   @EventId
					   ,@DocumentId
					   WHERE not EXISTS(SELECT top 1 1 FROM [dbo].[EventMaterials] with(nolock)  WHERE [EventId]=@EventId
							  AND [DocumentId]=@DocumentId)";
			using (var connection = GetConnection ()) {
				connection.Execute (insertDeatail, new { documentId, eventId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Unlinks a document and returns true when the event still has at least one material
		/// afterwards. The DELETE returns no result set, so ExecuteScalar reads the SELECT that
		/// follows it. Callers can pass the result to UpdateHasMaterial.
		/// </summary>
		public bool DeleteMaterial (long documentId, long eventId)
		{
			var deatils = @"DELETE FROM [dbo].[EventMaterials] WHERE [EventId]=@EventId
					   AND [DocumentId]=@DocumentId;
					SELECT top 1 Id FROM [dbo].[EventMaterials] with(nolock) WHERE [EventId]=@EventId;";
			using (var connection = GetConnection ()) {
				var res = connection.ExecuteScalar<long?> (deatils, new { documentId, eventId }, commandType: CommandType.Text);
				return res.HasValue;
			}
		}

		/// <summary>
		/// Overwrites the uid of one detail row.
		/// </summary>
		public void UpdateUid (long id, string uid)
		{
			var update = @"UPDATE [dbo].[EventDetails]
					   SET [Uid] = @uid
					 WHERE [Id]=@id";
			using (var connection = GetConnection()) {
				connection.Execute(update, new { id, uid }, commandType: CommandType.Text);
			}
		}
		
		/// <summary>
		/// Sets the HasMaterials flag on a detail row. It is not derived here from EventMaterials.
		/// </summary>
		public void UpdateHasMaterial(long eventId, bool hasMaterial)
		{
			var update = @"UPDATE [dbo].[EventDetails]
					   SET [HasMaterials] = @hasMaterial
					 WHERE [Id]=@eventId";
			using (var connection = GetConnection()) {
				connection.Execute(update, new { hasMaterial, eventId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Returns the ids of all documents linked to the event.
		/// </summary>
		public List<long> GetMaterials (long eventId)
		{
			var deatils = @"SELECT  [DocumentId]  FROM [dbo].[EventMaterials] with(nolock) where [EventId]=@eventId";
			using (var connection = GetConnection()) {
				return connection.Query<long>(deatils, new { eventId }, commandType: CommandType.Text).ToList();
			}
		}




		public void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes)
		{
		}

		/// <summary>
		/// Returns every participant row of one event, including each row's own Id.
		/// </summary>
		public List<EventParticipant> GetParticipants(long eventId)
		{
		
			var sql = @"SELECT [Id],[EventId],[EntityId] ,[EntityType],[Visit],[AccessType]  FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.[EventId]=@eventId";
			using (var connection = GetConnection ()) {
				return connection.Query<EventParticipant> (sql, new {eventId}).ToList ();
			}
		}

		/// <summary>
		/// Returns the given contact's participant rows for the listed events. An empty id list
		/// returns an empty list without querying, because an empty IN () would be invalid.
		/// </summary>
		public List<EventParticipant> GetParticipants(List<long> eventIds,long contactId) {
			if (!eventIds.Any()) {
				return new List<EventParticipant>(0);
			}
			var sql = @"SELECT [EventId],[EntityId] ,[EntityType],[Visit],[AccessType] FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.EventId IN (" + string.Join(",", eventIds) + ") and [EntityId]=@contactId AND [EntityType]=@type";
			using (var connection = GetConnection()) {
				return connection.Query<EventParticipant>(sql, new { contactId, type=(int)EntityTypes.Contact }).ToList();
			}
		}

		/// <summary>
		/// Returns Contact participant rows for the listed contacts across all events. Like the
		/// overload above, it skips the query on an empty list.
		/// </summary>
		public List<EventParticipant> GetParticipants (List<long> contactIds)
		{
			if (!contactIds.Any()) {
				return new List<EventParticipant>(0);
			}
			var sql = @"SELECT [EventId],[EntityId] ,[EntityType],[Visit],[AccessType] FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.[EntityId] IN (" + string.Join(",", contactIds) + ") AND [EntityType]=@type";
			using (var connection = GetConnection()) {
				return connection.Query<EventParticipant>(sql, new {  type=(int)EntityTypes.Contact }).ToList();
			}
		}

		/// <summary>
		/// Moves an event to another calendar. Both the detail row and its Events rows are updated
		/// so that calendar filters on either table agree.
		/// </summary>
		public void ChangeCalendar(long calendarId,long eventId) {
			const string update = @"UPDATE [dbo].[EventDetails]  SET [CalendarId] = @calendarId WHERE [Id]=@Id;
						UPDATE [dbo].[Events]  SET [CalendarId] = @calendarId WHERE [DetailId]=@Id";
			using (var connection = GetConnection()) {
				connection.Execute(update, new { Id = eventId, calendarId }, commandType: CommandType.Text);
			}
		}

		public void ChangeOwner(long calendarId, long eventId, long ownerId)
		{
			// Moves the event and reassigns its owner on the detail row; its Events rows move to
			// the new calendar too.
			const string update = @"UPDATE [dbo].[EventDetails]  SET [CalendarId] = @calendarId,[OwnerId] = @ownerId WHERE [Id]=@Id;
						UPDATE [dbo].[Events]  SET [CalendarId] = @calendarId WHERE [DetailId]=@Id";
			using (var connection = GetConnection()) {
				connection.Execute(update, new { Id = eventId, calendarId, ownerId }, commandType: CommandType.Text);
			}
		}
		/// <summary>
		/// Loads one participant row by its own id, or returns null when none exists.
		/// </summary>
		public EventParticipant GetParticipant (long id)
		{
		
			var sql = @"SELECT [Id],[EventId],[EntityId] ,[EntityType],[Visit],[AccessType]  FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.[Id]=@id";
			using (var connection = GetConnection ()) {
				return connection.Query<EventParticipant> (sql, new { id }).FirstOrDefault ();
			}
		}

		/// <summary>
		/// Repoints every Contact participant row from one contact id to another, across all
		/// events. Rows of other entity types are left as they are.
		/// </summary>
		public void UpdateParticipantContacts (long id, long newId)
		{
			var sql = $"UPDATE [dbo].[EventParticipants] SET [EntityId] = @newId WHERE [EntityId] = @id AND [EntityType] = {(int)EntityTypes.Contact}";
			using (var connection = GetConnection ()) {
				connection.Query (sql, new { newId, id }, commandType: CommandType.Text);
			}
		}
	}
}
