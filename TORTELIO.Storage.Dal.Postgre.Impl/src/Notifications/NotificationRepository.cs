/*
 * Keeps user notifications in three PostgreSQL tables: Notifications holds the message,
 * NotificationUsers links it to users with a per-user State, and NotificationReads keeps each
 * user's last read date. Save must run before Link, because Link builds its rows from the Ids that
 * Save writes back. GetSchedule moves scheduled notifications to Arrived and returns them per
 * user, and MarkAsRead archives a user's links. GetUnread and GetReadDate read back what a client
 * has not yet seen. Every method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Notifications
{
    public sealed class NotificationRepository : RepositoryBase, INotificationRepository
    {
        public NotificationRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Items with a non-zero Id are skipped; new ones get their generated Id written back into
        /// the same list, which is returned.
        /// </summary>
        public List<NotificationInfo> Save(List<NotificationInfo> items)
        {
            using var connection = GetConnection();
            foreach (var entityNotification in items)
            {
                // Title goes through GetSubstring with a limit of 499 and Text with 1024; a null
                // Text stays null instead of being passed to GetSubstring.
                var p = new
                {
                    entityNotification.Id,
                    entityNotification.CustomerId,
                    entityNotification.EndDate,
                    entityNotification.StartDate,
                    Type = (int)entityNotification.Type,
                    State = (int)entityNotification.State,
                    Message = entityNotification.Message,
                    Title = ConstsRepositories.GetSubstring(entityNotification.Title, 499),
                    Text = entityNotification.Text != null ? ConstsRepositories.GetSubstring((entityNotification.Text), 1024) : null
                };

                if (entityNotification.Id == 0)
                {
                    entityNotification.Id = connection.ExecuteScalar<long>(
                        @"INSERT INTO public.""Notifications"" (""Title"" ,""Text"" ,""Message"" ,""Type"",""StartDate"" ,""EndDate""  ,""CustomerId"" ,""State"" ) VALUES  (:Title  ,:Text ,:Message  ,:Type ,:StartDate ,:EndDate ,:CustomerId ,:State )  RETURNING ""Id"";",
                        p);
                }
            }

            return items;
        }

        /// <summary>
        /// Inserts one link row for every user and notification pair in a single statement: for
        /// userIds 5 and 6 and notifications 10 and 11 it writes (5,10),(5,11),(6,10),(6,11).
        /// </summary>
        public void Link(List<NotificationInfo> items, List<long> userIds)
        {
            var list = new List<string>();
            foreach (var userId in userIds)
            {
                foreach (var notificationInfo in items)
                {
                    list.Add($"({userId},{notificationInfo.Id})");
                }
            }

            // When either list is empty there are no VALUES to write, so the method returns before
            // opening a connection; an INSERT with an empty VALUES list would not be valid SQL.
            if (list.Count == 0)
            {
                return;
            }

            var sql = @"INSERT INTO public.""NotificationUsers"" (""UserId"" ,""NotificationId"") VALUES " + string.Join(",", list);
            using var connection = GetConnection();
            connection.Execute(sql);
        }

        public List<NotificationInfo> Get(User user, int offset, int count)
        {
            // Pages a customer's notifications newest first: offset 20 and count 10 return the
            // 21st to 30th rows by descending Id.
            var top = $" order BY \"Id\" desc LIMIT {count} OFFSET {offset} ";
            var sql = @"SELECT  ""Id"" ,""Title"" ,""Text""  ,""Message"" ,""Type"" ,""StartDate"" ,""EndDate""  ,""CustomerId"" ,""State"" ,""Timestamp""  FROM public.""Notifications""  WHERE ""CustomerId""=:CustomerId " + top;
            using var connection = GetConnection();
            return connection.Query<NotificationInfo>(sql, new { user.CustomerId }).ToList();
        }

        /// <summary>
        /// Returns every link of the user, whatever its State, whose notification Timestamp is
        /// later than readDate; the State in each result is the per-user one from
        /// NotificationUsers.
        /// </summary>
        public List<NotificationInfo> GetUnread(User user, DateTime? readDate)
        {
            using var connection = GetConnection();
            var sql = @"SELECT  n.""Id"" ,n.""Title"" ,n.""Text"" ,n.""Message"" ,n.""Type"" ,n.""StartDate"" ,n.""EndDate""  ,n.""CustomerId"" ,nu.""State"" ,nu.""UserId"" ,n.""Timestamp""   FROM public.""NotificationUsers"" AS nu   INNER JOIN public.""Notifications"" AS  n  ON nu.""NotificationId""=n.""Id"" AND n.""Timestamp"">:ReadDate  WHERE nu.""UserId""=:userId ORDER BY  n.""Id"" DESC";
            // Without a stored read date the window falls back to one month before now in UTC.
            return connection.Query<NotificationInfo>(sql, new { userId = user.Id, ReadDate = readDate ?? DateTime.UtcNow.AddMonths(-1) }).ToList();
        }

        public DateTime? GetReadDate(User user)
        {
            using var connection = GetConnection();
            var sql = @"SELECT ""ReadDate""  FROM public.""NotificationReads""  WHERE ""UserId""=:userId";

            // Null when the user has no NotificationReads row yet.
            return connection.ExecuteScalar<DateTime?>(sql, new { userId = user.Id });
        }

        /// <summary>
        /// Claims up to count join rows of scheduled notifications and hands them back already
        /// marked Arrived.
        /// </summary>
        public List<NotificationInfo> GetSchedule(int count)
        {
            // The ids CTE picks Scheduled notifications that have at least one user link, oldest
            // Id first. The un and uu CTEs set both the notification and its links to Arrived, and
            // the final SELECT returns one row per notification and user. LIMIT counts join rows,
            // so a notification linked to three users takes three of the count slots. The final
            // SELECT sees the data as it was before the CTE updates, which is why State is
            // returned as the NextState constant rather than read from a column.
            var sql = @"WITH ids AS (" +
                "SELECT n.\"Id\" " +
                $" FROM public.\"Notifications\" n   INNER JOIN public.\"NotificationUsers\" AS nu  ON nu.\"NotificationId\"=n.\"Id\" WHERE n.\"State\" = :State Order by n.\"Id\" asc LIMIT {count}), un AS (UPDATE \"Notifications\" SET \"State\" =:NextState WHERE \"Id\" IN(SELECT \"Id\" from ids)), uu AS (UPDATE \"NotificationUsers\" SET \"State\" =:NextState WHERE \"NotificationId\" IN(SELECT \"Id\" from ids)) SELECT  n.\"Id\" ,n.\"Title\" ,n.\"Text\" ,n.\"Message\" ,n.\"Type\" ,n.\"StartDate\" ,n.\"EndDate\"  ,n.\"CustomerId\" ,:NextState AS \"State\" ,nu.\"UserId\" ,n.\"Timestamp\"   FROM public.\"Notifications\" n    INNER JOIN public.\"NotificationUsers\" AS nu  ON nu.\"NotificationId\"=n.\"Id\"  WHERE n.\"Id\" IN(SELECT \"Id\" from ids)";
            using var connection = GetConnection();
            return connection.Query<NotificationInfo>(sql, new { State = (int)NotificationState.Scheduled, NextState = (int)NotificationState.Arrived }).ToList();
        }

        /// <summary>
        /// Archives every link of the user whose NotificationId is at or below id: with id 50,
        /// links to 12, 40 and 50 are archived and 51 is left as it is.
        /// </summary>
        public void MarkAsRead(User user, long id)
        {
            using var connection = GetConnection();
            var sql = @"UPDATE public.""NotificationUsers"" SET ""State"" = :State  WHERE ""UserId"" = :UserId AND ""NotificationId""<=:maxid";

            connection.Execute(sql, new { State = (int)NotificationState.Archived, UserId = user.Id, maxid = id });
        }

        public void DeleteOldNotifications(DateTime from)
        {
            using var connection = GetConnection();
            // Link rows are deleted first so no NotificationUsers row is left pointing at a
            // removed notification, and both deletes run inside one transaction.
            var sql = @"BEGIN TRANSACTION; DELETE FROM public.""NotificationUsers"" AS ""NU"" USING public.""Notifications"" AS ""N"" WHERE ""NU"".""NotificationId"" = ""N"".""Id"" AND ""N"".""Timestamp"" <= :from;  DELETE FROM public.""Notifications"" WHERE ""Timestamp"" <= :from; COMMIT TRANSACTION;";

            connection.Execute(sql, new { from });
        }

        public void UpdateReadDate(User user, DateTime? date)
        {
            using var connection = GetConnection();
            // A null date stores the current UTC time.
            var p = new { userId = user.Id, ReadDate = date ?? DateTime.UtcNow };
            // The INSERT adds a row only when the user has none, and the UPDATE then sets
            // ReadDate, so the user ends up with the date whether or not a row existed.
            var sql = @"INSERT INTO public.""NotificationReads"" (""UserId""	  ,""ReadDate"") SELECT :UserId ,:ReadDate  WHERE NOT EXISTS(SELECT ""Id"" FROM public.""NotificationReads""  WHERE  ""UserId""=:UserId); UPDATE public.""NotificationReads"" SET ""ReadDate""=:ReadDate WHERE ""UserId""=:UserId;";
            connection.Execute(sql, p);
        }
    }
}
