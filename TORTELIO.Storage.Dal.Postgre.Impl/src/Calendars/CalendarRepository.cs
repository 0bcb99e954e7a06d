/*
 * Reads and writes calendars in PostgreSQL through Dapper, keeping each user's own display
 * overrides in "CalendarSettings". Every method opens its own connection with GetConnection and
 * disposes it before returning. Lookups put the shared Select column list in front of a WHERE
 * clause built by SqlHelper.GetWhere. Id lists are joined straight into IN lists, while uid, user
 * and type values go in as named parameters. Get(User) overlays the caller's settings on calendars
 * they do not own, and Save sends such non-owner edits to SaveSettings instead of changing the
 * "Calendars" row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Calendars;
using Calendar = TORTELIO.Storage.Server.Dal.Calendars.Calendar;
using CalendarSettings = TORTELIO.Storage.Server.Dal.Calendars.CalendarSettings;
using CalendarStatus = TORTELIO.Storage.Server.Dal.Calendars.CalendarStatus;
using CalendarType = TORTELIO.Storage.Server.Dal.Calendars.CalendarType;
using ConstsRepositories = TORTELIO.Storage.Server.Dal.ConstsRepositories;

#nullable enable

namespace TORTELIO.Storage.Dal.Postgre.Impl.Calendars
{
    public sealed class CalendarRepository : RepositoryBase, ICalendarRepository
    {
        #region Select Query

        /// <summary>
        /// Column list shared by every calendar lookup. The alias entity lets conditions refer to
        /// entity."Id" and similar, and the trailing spaces keep the appended WHERE clause apart.
        /// Dapper matches columns to properties without regard to case, so TimeZoneId fills
        /// TimezoneId.
        /// </summary>
        private const string Select =
            @"SELECT ""Id"",""ImageId"",""Name"",""ShortName"",""CustomerId"",""OwnerId"",""Type"",""Color"",""BackColor"",""Status"",""Uid"",""ViewPeriod"",""TimeZoneId"",""Timestamp"" FROM public.""Calendars"" entity  ";

        #endregion

        #region Ctor

        /// <summary>
        /// The provider and the named connection key go to RepositoryBase, which supplies the
        /// GetConnection used by every method here.
        /// </summary>
        public CalendarRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        #endregion

        #region ICalendarRepository Implementation

        /// <summary>
        /// Moves every calendar the user owns to the given customer in one statement. Settings rows
        /// are left as they are.
        /// </summary>
        public void ChangeCustomer(int customerId, long userId)
        {
            using (var db = GetConnection())
            {
                db.Execute(@"UPDATE public.""Calendars"" SET ""CustomerId"" = :customerId WHERE ""OwnerId"" = :userId;", new
                {
                    customerId,
                    userId
                });
            }
        }

        /// <summary>
        /// Sets Timestamp to the current UTC time and changes nothing else. An unknown id matches
        /// no row and raises no error.
        /// </summary>
        public void Updated(long id)
        {
            using (var db = GetConnection())
            {
                db.Execute(@"UPDATE public.""Calendars"" SET ""Timestamp"" = :date WHERE ""Id"" = :id;", new
                {
                    date = DateTime.UtcNow,
                    id
                });
            }
        }

        /// <summary>
        /// Overwrites Uid for one calendar. Nothing here checks that the new value is unique.
        /// </summary>
        public void UpdateUid(long id, string uid)
        {
            using (var db = GetConnection())
            {
                db.Execute(@"UPDATE public.""Calendars"" SET ""Uid"" = :uid WHERE ""Id"" = :id;", new
                {
                    uid,
                    id
                });
            }
        }

        public void Delete(long id)
        {
            using (var db = GetConnection())
            {
                // Rows with Type 0 are never deleted from Calendars, and the EventDetails rows for
                // that id are deleted only when no calendar row with that id remains, so a Type 0
                // calendar keeps its row and its event details.
                const string sql = @"DELETE FROM public.""Calendars"" WHERE ""Id"" = :id AND ""Type"" <> 0;" +
                                   @"DELETE FROM public.""EventDetails"" WHERE ""CalendarId"" = :id AND NOT EXISTS(SELECT 1 FROM public.""Calendars"" as c WHERE c.""Id"" = :id)";
                // Both statements go in one command sharing the :id parameter. The NOT EXISTS
                // check in the second statement sees the row removed by the first, so their order
                // matters.
                db.Execute(sql, new
                {
                    id
                });
            }
        }

        /// <summary>
        /// The id is a long, so it is formatted into the SQL as digits. LIMIT 1 with
        /// QueryFirstOrDefault returns null when no row matches.
        /// </summary>
        public Calendar? Get(long id)
        {
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                $@"entity.""Id""={id}"
            }, " AND ");

            var sqlQuery = Select + " " + whereCondition + " LIMIT 1";

            using (var db = GetConnection())
            {
                return db.QueryFirstOrDefault<Calendar>(sqlQuery);
            }
        }

        /// <summary>
        /// The uid goes in as a named parameter. With no ORDER BY, if several rows share a uid,
        /// whichever one the database returns first is used.
        /// </summary>
        public Calendar? Get(string uid)
        {
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                "entity.\"Uid\"=:uid"
            }, " AND ");

            var sqlQuery = Select + " " + whereCondition + " LIMIT 1";

            using (var db = GetConnection())
            {
                return db.QueryFirstOrDefault<Calendar>(sqlQuery, new
                {
                    uid
                });
            }
        }

        /// <summary>
        /// An empty list returns an empty result without a query, so no empty IN() is ever sent.
        /// For ids [3, 7] the condition becomes entity."Id" IN(3,7). A repeated id still yields its
        /// row once, because IN is a membership test.
        /// </summary>
        public List<Calendar> Get(List<long> ids)
        {
            if (!ids.FastAny())
                return new List<Calendar>();

            var condition = $@"entity.""Id"" IN({string.Join(",", ids)})";
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                condition
            }, " AND ");

            var sqlQuery = Select + " " + whereCondition;

            using (var db = GetConnection())
            {
                return db.Query<Calendar>(sqlQuery).ToList();
            }
        }

        /// <summary>
        /// Owner ids are joined into an IN list the same way as the id lookup. A non-null empty
        /// list returns an empty result without a query.
        /// </summary>
        public List<Calendar> GetByUserIds(List<long> userIds)
        {
            if (userIds != null && !userIds.FastAny())
                return new List<Calendar>();

            var condition = $@"entity.""OwnerId"" IN ({string.Join(",", userIds)})";
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                condition
            }, " AND ");

            var sqlQuery = Select + " " + whereCondition;

            using (var db = GetConnection())
            {
                return db.Query<Calendar>(sqlQuery).ToList();
            }
        }


        /// <summary>
        /// Makes the listed calendars the user's active ones. The first statement sets Status to 0
        /// on every calendar the user owns, and the second sets Active on the listed ones. For
        /// example, if the user owns 1, 2 and 3 and ids is [2], calendars 1 and 3 get 0 and
        /// calendar 2 gets Active. Listed ids the user does not own stay as they are, and settings
        /// rows are not touched.
        /// </summary>
        public void Activate(List<long> ids, User user)
        {
            if (!ids.FastAny())
                return;

            var calendars = string.Join(",", ids);

            var sql =
                @"UPDATE public.""Calendars"" " +
                " SET \"Status\"=0 WHERE \"OwnerId\"=:userId;" +
                $@"UPDATE public.""Calendars"" " +
                @" SET ""Status""=:status ";

            sql += $@"WHERE ""Id"" IN({calendars}) AND ""OwnerId""=:userId;";

            using (var db = GetConnection())
            {
                db.Execute(sql, new
                {
                    userId = user.Id,
                    status = (int) CalendarStatus.Active
                });
            }
        }

        /// <summary>
        /// Writes the status both to listed calendars the user owns and to the user's settings rows
        /// for the listed ids. This covers owned calendars as well as ones that only have a
        /// settings row. Settings rows that do not exist are not created.
        /// </summary>
        public void UpdateStatus(List<long> ids, User user, CalendarStatus status)
        {
            if (!ids.FastAny())
                return;

            var calendars = string.Join(",", ids);

            var sql =
                $@"UPDATE public.""Calendars"" " +
                @" SET ""Status""=:status ";

            sql += $@"WHERE ""Id"" IN({calendars}) AND ""OwnerId""=:userId;";
            sql += $@"UPDATE public.""CalendarSettings"" " +
                   @" SET ""Status""=:status ";

            sql += $@"WHERE ""CalendarId"" IN({calendars}) AND ""UserId""=:userId;";


            using (var db = GetConnection())
            {
                db.Execute(sql, new
                {
                    userId = user.Id,
                    status = (int) status
                });
            }
        }

        /// <summary>
        /// The owner test and the access-rights test are joined with OR. The result holds calendars
        /// the user owns plus those the rights condition admits. When the helper returns an empty
        /// string, only owned calendars come back.
        /// </summary>
        public List<Calendar> Get(User user)
        {
            var whereConditionList = new List<string>();

            whereConditionList.Add($@"entity.""OwnerId""={user.Id}");

            var whereExistsRights = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.Calendar);
            if (!string.IsNullOrEmpty(whereExistsRights))
                whereConditionList.Add(whereExistsRights);

            var whereCondition = SqlHelper.GetWhere(whereConditionList, " OR ");

            var sqlQuery = Select + " " + whereCondition;

            using (var db = GetConnection())
            {
                var calendars = db.Query<Calendar>(sqlQuery).ToList();

                // Each calendar the user does not own costs one more GetSettings query on a new
                // connection. A found settings row replaces name, colors, status, view period and
                // time zone. Other fields, such as ImageId, and calendars without a settings row
                // keep the owner's values.
                foreach (var calendar in calendars)
                {
                    if (calendar.OwnerId != user.Id)
                    {
                        var setting = GetSettings(calendar.Id, user);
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

                return calendars;
            }
        }

        /// <summary>
        /// Looks up the one settings row for this user and calendar, and returns null when there is
        /// none.
        /// </summary>
        public CalendarSettings? GetSettings(long id, User user)
        {
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                $@"entity.""UserId""={user.Id}",
                $@"entity.""CalendarId""={id}"
            }, " AND ");

            var sqlQuery =
                @"SELECT ""Id"",""CalendarId"",""UserId"",""Name"",""Color"",""BackColor"",""ImageId"",""IsEnabled"",""Timestamp"",""Status"",""ViewPeriod"",""TimeZoneId"" FROM public.""CalendarSettings"" as entity " +
                whereCondition + " LIMIT 1";

            using (var db = GetConnection())
            {
                return db.QueryFirstOrDefault<CalendarSettings>(sqlQuery);
            }
        }

        /// <summary>
        /// Works as an upsert: the INSERT only runs when no row for this calendar and user exists,
        /// and the UPDATE that follows always writes the values. On a first call the UPDATE
        /// rewrites the values just inserted. ViewPeriod is written by neither statement. The same
        /// calendar instance is returned unchanged.
        /// </summary>
        public Calendar SaveSettings(Calendar calendar, long userId)
        {
            var sqlInsert =
                @"INSERT INTO public.""CalendarSettings"" (""CalendarId"",""UserId"",""Name"",""Color"",""ImageId"",""BackColor"",""Status"", ""TimeZoneId"") SELECT :CalendarId,:UserId,:Name,:Color,:ImageId,:BackColor,:Status, :TimeZoneId " +
                @"WHERE NOT EXISTS(SELECT c.""CalendarId"" FROM public.""CalendarSettings"" as c WHERE c.""CalendarId""=:CalendarId AND c.""UserId""=:UserId ) ;";

            sqlInsert += @"UPDATE public.""CalendarSettings"" SET ""Name"" = :Name, ""BackColor""=:BackColor,""Status""=:Status,""Color""=:Color,""ImageId"" = :ImageId,""TimeZoneId""=:TimeZoneId WHERE ""CalendarId""=:CalendarId AND ""UserId""=:UserId;";

            using (var db = GetConnection())
            {
                db.Execute(sqlInsert, new
                {
                    CalendarId = calendar.Id,
                    calendar.ImageId,
                    calendar.Name,
                    calendar.CustomerId,
                    calendar.ShortName,
                    calendar.OwnerId,
                    calendar.Color,
                    calendar.Type,
                    calendar.Status,
                    calendar.BackColor,
                    calendar.Uid,
                    userId,
                    calendar.ViewPeriod,
                    calendar.TimezoneId
                }, commandType: CommandType.Text);
            }

            return calendar;
        }

        /// <summary>
        /// An Id of 0 means a new calendar. For any other Id the stored row is loaded first, to
        /// fill in a missing Uid and to compare owners.
        /// </summary>
        public Calendar Save(Calendar calendar)
        {
            if (calendar.Id != 0)
            {
                var dbCalendar = Get(calendar.Id);
                if (string.IsNullOrEmpty(calendar.Uid))
                {
                    calendar.Uid = dbCalendar.Uid;
                }

                // When the incoming OwnerId differs from the stored one, only a settings row keyed
                // to that OwnerId is written. The "Calendars" row is left untouched, and the
                // insert and update below are skipped.
                if (dbCalendar.OwnerId != calendar.OwnerId)
                    return SaveSettings(calendar, calendar.OwnerId);
            }

            // A Uid is generated for a new calendar, or for an existing one when both the incoming
            // and stored Uid are empty.
            if (string.IsNullOrEmpty(calendar.Uid))
                calendar.Uid = Guid.NewGuid().ToString();

            var sqlConditionExists = string.Empty;
            // For Main calendars, NOT EXISTS makes INSERT ... SELECT produce no row once the owner
            // already has one. RETURNING then yields nothing, ExecuteScalar returns 0, and
            // calendar.Id stays 0.
            if (calendar.Type == CalendarType.Main)
            {
                sqlConditionExists = @"WHERE NOT EXISTS(SELECT c.""Id"" FROM public.""Calendars"" as c WHERE c.""OwnerId""=:OwnerId AND c.""Type""=:Type ) ";
            }

            var sqlInsert =
                @"INSERT INTO public.""Calendars""(""Uid"",""Name"",""ShortName"",""CustomerId"",""ImageId"",""OwnerId"",""Type"",""Color"",""BackColor"",""Status"", ""TimeZoneId"") SELECT :Uid,:Name,:ShortName,:CustomerId,:ImageId,:OwnerId, :Type, :Color,:BackColor,:Status, :TimeZoneId " +
                sqlConditionExists +
                @" RETURNING ""Id"";";

            using (var db = GetConnection())
            {
                if (calendar.Id == 0)
                {
                    calendar.Id = db.ExecuteScalar<int>(sqlInsert, new
                    {
                        calendar.Id,
                        calendar.ImageId,
                        calendar.Name,
                        calendar.CustomerId,
                        calendar.ShortName,
                        calendar.OwnerId,
                        calendar.Color,
                        calendar.Type,
                        calendar.Status,
                        calendar.BackColor,
                        calendar.Uid,
                        calendar.ViewPeriod,
                        calendar.TimezoneId
                    }, commandType: CommandType.Text);
                }
                else
                {
                    // The update does not write OwnerId, Type, Uid or ViewPeriod, so a Uid filled
                    // in above reaches only the returned object.
                    db.Execute(
                        @"UPDATE public.""Calendars""" +
                        @"SET ""Name"" = :Name,""ShortName"" = :ShortName,""CustomerId"" = :CustomerId,""Color""=:Color,""ImageId"" =:ImageId,""BackColor""=:BackColor,""Status""=:Status,  ""TimeZoneId""=:TimeZoneId  WHERE ""Id""=:Id",
                        new
                        {
                            calendar.Id,
                            calendar.ImageId,
                            calendar.Name,
                            calendar.CustomerId,
                            calendar.ShortName,
                            calendar.OwnerId,
                            calendar.Color,
                            calendar.Type,
                            calendar.Status,
                            calendar.BackColor,
                            calendar.TimezoneId
                        }, commandType: CommandType.Text);
                }
            }

            return calendar;
        }

        /// <summary>
        /// Returns every row of "TimeZones", with no ordering.
        /// </summary>
        public List<CalendarTimeZone> GetTimeZones()
        {
            using (var db = GetConnection())
            {
                return db.Query<CalendarTimeZone>(
                    @"SELECT ""Id"",""Name"", ""UtcOffset"" FROM public.""TimeZones""").ToList();
            }
        }

        /// <summary>
        /// Writes the same view period to every calendar the user owns and to every settings row
        /// the user has. That gives every calendar the user sees, owned or not, the same period.
        /// </summary>
        public void UpdateAllViewPeriods(long userId, int viewType)
        {
            const string sql =
                @"UPDATE public.""Calendars"" SET ""ViewPeriod"" = :viewPeriod WHERE ""OwnerId""=:userId;" +
                @"UPDATE public.""CalendarSettings"" SET ""ViewPeriod"" = :viewPeriod WHERE ""UserId""=:userId;";

            using (var db = GetConnection())
            {
                db.Execute(sql, new
                {
                    viewPeriod = viewType,
                    userId
                });
            }
        }

        /// <summary>
        /// Dapper sends the enum as its numeric value to match the integer Type column. If several
        /// Main rows exist for an owner, LIMIT 1 returns whichever comes first.
        /// </summary>
        public Calendar? GetMain(User user)
        {
            var whereCondition = SqlHelper.GetWhere(new List<string>
            {
                "entity.\"OwnerId\"=:userId",
                "entity.\"Type\"=:type"
            }, " AND ");

            var sqlQuery = Select + " " + whereCondition + " LIMIT 1";

            using (var db = GetConnection())
            {
                return db.QueryFirstOrDefault<Calendar>(sqlQuery, new
                {
                    userId = user.Id,
                    type = CalendarType.Main
                });
            }
        }

        #endregion
    }
}
