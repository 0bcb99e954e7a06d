/*
 * Reads and writes calendar rows in the Calendars table, and per-user overrides in
 * CalendarSettings, through Dapper; each method opens its own connection from RepositoryBase. A
 * calendar has one owner. Other users who can see it keep their own name, colours, status, view
 * period and time zone in CalendarSettings, keyed by calendar and user. Get(User) merges those
 * overrides into the rows it returns, and Save sends a write to SaveSettings when the stored owner
 * differs from the calendar's OwnerId. Id lists are joined into IN clauses as numbers, and the
 * select methods build their WHERE text with SqlHelper.GetWhere on the entity alias.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Calendars;
using Calendar = TORTELIO.Storage.Server.Dal.Calendars.Calendar;
using CalendarSettings = TORTELIO.Storage.Server.Dal.Calendars.CalendarSettings;
using CalendarStatus = TORTELIO.Storage.Server.Dal.Calendars.CalendarStatus;
using CalendarType = TORTELIO.Storage.Server.Dal.Calendars.CalendarType;

namespace TORTELIO.Storage.Server.Dal.Impl.Calendars
{
	public sealed class CalendarRepository : RepositoryBase, ICalendarRepository
	{
		/// <summary>
		/// Shared column list for the calendar reads; callers append a WHERE clause. The nolock
		/// hint reads without taking shared locks, so rows from uncommitted writes can be returned.
		/// </summary>
		static readonly string _select = "SELECT [Id],[ImageId],[Color],[Name],[BackColor],[Status] ,[ShortName],[CustomerId],[OwnerId],[Type],[Uid],[ViewPeriod],[TimeZoneId] FROM [dbo].[Calendars] entity with(nolock) ";

		public CalendarRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// Moves every calendar the given user owns to the customer; calendars shared with that
		/// user but owned by others keep their customer.
		/// </summary>
		public void ChangeCustomer(int customerId, long userId)
		{
			string sql = @"UPDATE [dbo].[Calendars]  SET [CustomerId]=@CustomerId WHERE [OwnerId] =@userId;";

			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					CustomerId = customerId,
					userId = userId
				});
			}
		}

		/// <summary>
		/// Stamps the calendar's Timestamp column with the current UTC time.
		/// </summary>
		public void Updated(long id)
		{
			string sql = @"UPDATE [dbo].[Calendars]  SET [Timestamp]=@date WHERE [Id] =@id;";

			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					Date = DateTime.UtcNow,
					Id = id
				});
			}
		}

		public void UpdateUid(long id, string uid)
		{
			string sql = @"UPDATE [dbo].[Calendars]  SET [Uid]=@uid WHERE [Id] =@id;";

			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					Uid = uid,
					Id = id
				});
			}
		}

		/// <summary>
		/// Sets the status on the listed calendars the user owns and on the user's own settings
		/// rows for those calendars, so a shared calendar changes only for this user. An empty list
		/// returns before any SQL is built, since it would give an empty IN() list; for ids 3 and 7
		/// the clause reads IN(3,7).
		/// </summary>
		public void UpdateStatus(List<long> ids, User user, CalendarStatus status)
		{
			if (!ids.FastAny()) return;
			var lst = string.Join(",", ids);
			string sql = "UPDATE [dbo].[Calendars]  SET [Status]=@status WHERE [Id] IN(" + lst + ") AND [OwnerId]=@userId;";
			sql += "UPDATE [dbo].[CalendarSettings]  SET [Status]=@status WHERE [CalendarId] IN(" + lst + ") AND [UserId]=@userId;";
			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					status = (int)status,
					userId = user.Id
				});
			}
		}

		public void Delete(long id)
		{
			// Rows with Type 0 are kept by the first statement, and the second one removes event
			// details only when the calendar row is gone.
			string sql = @"DELETE FROM [dbo].[Calendars] WHERE [Id]=@id AND [Type]<>0;
							DELETE FROM [dbo].[EventDetails] WHERE [CalendarId]=@id AND NOT EXISTS(SELECT top 1 1 FROM [dbo].[Calendars] as c WHERE c.[Id]=@id);";

			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					id = id
				});
			}
		}

		/// <summary>
		/// Embeds the numeric id directly in the WHERE text and returns null when no row matches.
		/// </summary>
		public Calendar Get(long id)
		{
			var ids = new List<string> { string.Format("entity.[Id]={0}", id) };
			string where = SqlHelper.GetWhere(ids, " OR ");
			string selectQuery = _select + " " + where;

			using (IDbConnection cn = GetConnection())
			{
				return cn.Query<Calendar>(selectQuery, buffered: true).FirstOrDefault();
			}
		}

		public Calendar Get(string uid)
		{
			var ids = new List<string> { "entity.[Uid]=@uid" };
			string where = SqlHelper.GetWhere(ids, " AND ");
			string selectQuery = _select + " " + where;

			using (IDbConnection cn = GetConnection())
			{
				return cn.Query<Calendar>(selectQuery, new { uid }).FirstOrDefault();
			}
		}

		/// <summary>
		/// An empty input returns an empty list without a query; otherwise one IN query runs, and
		/// rows come back in whatever order the database gives.
		/// </summary>
		public List<Calendar> Get(List<long> ids)
		{
			if (!ids.FastAny()) return new List<Calendar>();

			var lst = "entity.[Id] IN(" + string.Join(",", ids) + ")";

			var ids2 = new List<string> { lst };
			string where = SqlHelper.GetWhere(ids2, " AND ");
			string selectQuery = _select + " " + where;

			using (IDbConnection cn = GetConnection())
			{
				return cn.Query<Calendar>(selectQuery, buffered: true).ToList();
			}
		}

		/// <summary>
		/// Selects calendars the user owns, joined with OR to the access-rights condition when
		/// SqlHelper returns one, so shared calendars are included too.
		/// </summary>
		public List<Calendar> Get(User user)
		{
			var ids = new List<string> { string.Format("entity.[OwnerId]={0}", user.Id) };
			string sql = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.Calendar);
			if (!string.IsNullOrEmpty(sql))
			{
				ids.Add(sql);
			}
			string where = SqlHelper.GetWhere(ids, " OR ");
			string selectQuery = _select + " " + where;
			List<Calendar> result;
			using (IDbConnection cn = GetConnection())
			{
				result =
					cn.Query<Calendar>(selectQuery, buffered: true).ToList();
				foreach (var calendar in result)
				{
					// For a calendar owned by someone else, the user's settings row replaces the
					// display fields; without such a row the owner's values stay. GetSettings runs
					// once per such calendar, each time on a new connection, while the outer one
					// is still open.
					if (calendar.OwnerId != user.Id)
					{
						CalendarSettings setting = GetSettings(calendar.Id, user);
						if (setting != null)
						{
							calendar.Name = setting.Name;
							calendar.BackColor = setting.BackColor;
							calendar.Color = setting.Color;
							calendar.Status = setting.Status;
							calendar.ViewPeriod = setting.ViewPeriod;
							calendar.TimezoneId = setting.TimezoneId;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Fetches the settings row for this pair of user and calendar, or null when the user has
		/// none.
		/// </summary>
		public CalendarSettings GetSettings(long id, User user)
		{
			var ids = new List<string>
			{
				string.Format("entity.[UserId]={0}",user.Id)
				,string.Format("entity.[CalendarId]={0}",id)
			};
			string key = SqlHelper.GetWhere(ids, " AND ");
			string sql = "SELECT [Id] ,[CalendarId]  ,[UserId]  ,[Name] ,[Color]  ,[BackColor] ,[ImageId] ,[TimezoneId] ,[IsEnabled] ,[Timestamp] ,[Status], [ViewPeriod], [TimeZoneId]  FROM [dbo].[CalendarSettings] as entity" + key;
			using (IDbConnection cn = GetConnection())
			{
				return cn.Query<CalendarSettings>(sql, buffered: true).FirstOrDefault();
			}
		}

		/// <summary>
		/// Calendars owned by any of the given users; an empty list returns empty without a query.
		/// </summary>
		public List<Calendar> GetByUserIds(List<long> userIds)
		{
			if (!userIds.FastAny()) return new List<Calendar>();

			var ids = new List<string>
			{
				"entity.[OwnerId] IN (" + string.Join(",", userIds) + ")"
			};
			string where = SqlHelper.GetWhere(ids, " AND ");
			string selectQuery = _select + " " + where;

			using (IDbConnection cn = GetConnection())
			{
				return cn.Query<Calendar>(selectQuery, buffered: true).ToList();
			}
		}

		/// <summary>
		/// Makes the listed calendars the user's active set. The first statement resets every
		/// calendar the user owns to status 0, and the second then marks only the listed ones
		/// Active; swapped, the reset would undo the new statuses. An empty list runs nothing, so
		/// existing statuses stay.
		/// </summary>
		public void Activate(List<long> ids, User user)
		{
			if (!ids.FastAny()) return;
			var lst = string.Join(",", ids);
			string sql = @"UPDATE [dbo].[Calendars]  SET [Status]=0 WHERE [OwnerId]=@userId;
							UPDATE [dbo].[Calendars]  SET [Status]=@status WHERE [Id] IN(" + lst + ") AND [OwnerId]=@userId;";
			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sql, new
				{
					status = (int)CalendarStatus.Active,
					userId = user.Id
				});
			}
		}

		/// <summary>
		/// Upserts the user's settings row for this calendar: the INSERT adds a row only when none
		/// exists for the calendar and user, and the UPDATE then writes the same values, so either
		/// way the row ends up matching. The calendar comes back unchanged.
		/// </summary>
		public Calendar SaveSettings(Calendar calendar, long userId)
		{
			var where = @"WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[CalendarSettings] as c WHERE c.[CalendarId]=@CalendarId AND c.[UserId]=@UserId ) ";
			string sqlInsert = @"INSERT INTO [dbo].[CalendarSettings]
							   ([CalendarId],[UserId],[Name]
							   ,[Color]
							   ,[ImageId],[BackColor],[Status], [TimeZoneId])
						 SELECT
							   @CalendarId,@UserId,@Name
							   ,@Color
							   ,@ImageId,@BackColor,@Status,  @TimeZoneId " + where + ";";

			sqlInsert += @"UPDATE [dbo].[CalendarSettings]
					   SET [Name] = @Name, [BackColor]=@BackColor,[Status]=@Status,[Color]=@Color
						  ,[ImageId] = @ImageId,[TimeZoneId] = @TimeZoneId
					 WHERE [CalendarId]=@CalendarId AND [UserId]=@UserId;";

			var result = new { calendar.CustomerId, calendar.ShortName, calendar.OwnerId, calendar.Color, calendar.Type, calendar.Status, calendar.BackColor, calendar.Uid, userId, ViewPeriod = (int) calendar.ViewPeriod, calendar.TimezoneId, CalendarId = calendar.Id, calendar.ImageId, calendar.Name };
			using (IDbConnection cn = GetConnection())
			{
				cn.Execute(sqlInsert, result);
			}

			return calendar;
		}

		/// <summary>
		/// Inserts when Id is 0 and updates otherwise. An existing calendar whose stored owner
		/// differs from calendar.OwnerId is instead written as settings for that user through
		/// SaveSettings, leaving the shared row alone.
		/// </summary>
		public Calendar Save(Calendar calendar)
		{
			if (calendar.Id != 0)
			{
				var entity = Get(calendar.Id);
				if (entity.OwnerId != calendar.OwnerId)
				{
					return SaveSettings(calendar, calendar.OwnerId);
				}

			}

			// A missing Uid gets a fresh GUID string; only the INSERT stores it, because the
			// UPDATE leaves Uid as stored.
			if (string.IsNullOrEmpty(calendar.Uid))
			{
				calendar.Uid = Guid.NewGuid().ToString();
			}

			var where = string.Empty;
			// For a Main calendar the insert is skipped when the owner already has one of that
			// type, so this method gives an owner at most one Main calendar.
			if (calendar.Type == CalendarType.Main)
			{
				where = @"WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[Calendars] as c WHERE c.[OwnerId]=@OwnerId AND c.[Type]=@Type ) ";
			}
			string sqlInsert = @"INSERT INTO [dbo].[Calendars]
							   ([Uid],[Name]
							   ,[ShortName],[Color]
							   ,[CustomerId]
							   ,[ImageId],[OwnerId],[Type],[BackColor],[Status], [TimeZoneId])
						 SELECT
							   @Uid,@Name
							   ,@ShortName,@Color
							   ,@CustomerId
							   ,@ImageId,@OwnerId,@Type,@BackColor,@Status, @TimeZoneId " + where + @";
			        select @@identity;";

			// The update leaves Uid, OwnerId and ViewPeriod as stored.
			string sql = @"UPDATE [dbo].[Calendars]
					   SET [Name] = @Name
						  ,[ShortName] = @ShortName
						  ,[CustomerId] = @CustomerId,[BackColor]=@BackColor,[Status]=@Status,[Color]=@Color
						  ,[ImageId] = @ImageId, [Type]=@Type, [TimeZoneId] = @TimeZoneId
					 WHERE [Id]=@Id";

			var param = new { calendar.Id, calendar.ImageId, calendar.Name, calendar.CustomerId, calendar.ShortName, calendar.OwnerId, calendar.Color, Type = calendar.Type, calendar.Status, calendar.BackColor, calendar.Uid, ViewPeriod = (int)calendar.ViewPeriod, calendar.TimezoneId };

			using (IDbConnection cn = GetConnection())
			{
				if (calendar.Id == 0)
				{
					calendar.Id = cn.ExecuteScalar<long>(sqlInsert, param);
				}
				else
				{
					cn.Execute(sql, param);
				}
			}

			return calendar;
		}

		public List<CalendarTimeZone> GetTimeZones()
		{
			var sql = @"SELECT [Id]
						      ,[Name]
						      ,[UtcOffset]
						  FROM [dbo].[TimeZones]";
			using (var cn = GetConnection())
			{
				return cn.Query<CalendarTimeZone>(sql).ToList();
			}
		}

		/// <summary>
		/// Applies one view period to every calendar the user owns and to all of the user's
		/// settings rows, so shared calendars follow as well.
		/// </summary>
		public void UpdateAllViewPeriods(long userId, int viewType)
		{
			var sql = @"UPDATE [dbo].[Calendars]
							   SET
							   [ViewPeriod] = @viewPeriod
							   WHERE [OwnerId]=@userId;";
			sql += @"UPDATE [dbo].[CalendarSettings]
							   SET
							   [ViewPeriod] = @viewPeriod
							   WHERE [UserId]=@userId;";
			var param = new
			{
				userId = userId,
				viewPeriod = viewType
			};

			using (var cn = GetConnection())
			{
				cn.Execute(sql, param);
			}
		}

		/// <summary>
		/// Returns the user's Main calendar, or null if there is none; Dapper's
		/// QuerySingleOrDefault throws if more than one row matches.
		/// </summary>
		public Calendar GetMain(User user)
		{
			var ids = new List<string>
			{
				"entity.[OwnerId]=@userId",
				"entity.[Type]=@type"
			};
			string where = SqlHelper.GetWhere(ids, " AND ");
			string selectQuery = _select + " " + where;
			using (var cn = GetConnection())
			{
				return cn.QuerySingleOrDefault<Calendar>(selectQuery
					,new
				{
					userId = user.Id,
					type = (int)CalendarType.Main
				});
			}
		}
	}
}
