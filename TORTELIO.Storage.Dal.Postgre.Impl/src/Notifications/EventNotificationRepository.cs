/*
 * Stores event notifications in the PostgreSQL EventNotifications table through Dapper, opening
 * and disposing a connection from GetConnection on every call. Save inserts only items without an
 * Id and writes the database Id back onto them. The Hash column decides whether a row is new or an
 * existing one whose Date is refreshed. GetNotifications picks rows of one status whose Date has
 * passed, UpdateStatus moves one row to another status, and Delete removes all rows for an entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Notifications
{
    public sealed class EventNotificationRepository : RepositoryBase, IEventNotificationRepository
    {
        public EventNotificationRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Changes and returns the same list; items whose Id is already non-zero are skipped and
        /// come back unchanged.
        /// </summary>
        public List<EventNotification> Save(List<EventNotification> items)
        {
            using var connection = GetConnection();
            foreach (var entityNotification in items)
            {
                var p = new
                {
                    entityNotification.Id,
                    entityNotification.Date,
                    entityNotification.EntityId,
                    entityNotification.Hash,
                    Status = (int)entityNotification.Status,
                    entityNotification.Key,
                    EntityType = (int)entityNotification.EntityType
                };

                // On a duplicate Hash the ON CONFLICT clause keeps the existing row, sets its Date
                // to the new value and returns that row's Id, so the item gets the old Id and no
                // second row is added.
                if (entityNotification.Id == 0)
                {
                    entityNotification.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""EventNotifications"" (""Date"" ,""EntityId"" ,""Hash"" ,""Status"",""Key"" ,""EntityType"") VALUES  (:Date  ,:EntityId ,:Hash  ,:Status ,:Key ,:EntityType) ON CONFLICT(""Hash"") DO UPDATE SET ""Date"" = :Date RETURNING ""Id"";", p);
                }
            }

            return items;
        }

        /// <summary>
        /// Returns the first row with the given hash, or null when none exists.
        /// </summary>
        public EventNotification Get(string hash)
        {
            using var connection = GetConnection();
            return connection.Query<EventNotification>(
                        @"SELECT ""Date"" ,""EntityId"" ,""Hash"" ,""Status"" ,""Key"" ,""EntityType"" FROM public.""EventNotifications""  WHERE ""Hash""=:Hash ",
                        new
                        {
                            hash
                        })
                    .ToList()
                    .FirstOrDefault();
        }

        /// <summary>
        /// Matches on EntityId and EntityType together, so every notification row for that entity
        /// is removed, whatever its status.
        /// </summary>
        public void Delete(long id, EntityTypes entityTypes)
        {
            using var connection = GetConnection();
            connection.Execute(@" DELETE FROM public.""EventNotifications""  WHERE ""EntityId""=:id AND  ""EntityType""=:entityType ", new
            {
                id, entityType = (int)entityTypes
            });
        }

        /// <summary>
        /// Only rows whose Date is at or before the current UTC time are returned, so a Date in the
        /// future holds a notification back until it comes due.
        /// </summary>
        public List<EventNotification> GetNotifications(EventNotificationStatus status)
        {
            using var connection = GetConnection();
            return connection.Query<EventNotification>(
                @"SELECT ""Id"", ""Date"" ,""EntityId"" ,""Hash"" ,""Status"" ,""Key"" ,""EntityType"" FROM public.""EventNotifications""  WHERE ""Date""<=:date AND ""Status""=@status",
                new
                {
                    date = DateTime.UtcNow,
                    status = (int)status
                }).ToList();
        }

        /// <summary>
        /// Runs the UPDATE for the one row with this Id; nothing is read back from it.
        /// </summary>
        public void UpdateStatus(long id, EventNotificationStatus status)
        {
            using var connection = GetConnection();

            connection.Query<EventNotification>(
                @"UPDATE  public.""EventNotifications"" SET ""Status""=:Status WHERE ""Id""=:id ",
                new
                {
                    id,
                    status = (int)status,
                }).ToList();
        }
    }
}
