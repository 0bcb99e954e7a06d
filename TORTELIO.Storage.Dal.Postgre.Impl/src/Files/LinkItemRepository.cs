/*
 * Keeps shared links in the SharedLinks table with Dapper, on a PostgreSQL connection from the
 * base class. Save keys each link by a SHA-1 hash of its settings and reuses a live stored link
 * with the same hash. Every read path that runs CheckLink deletes a link whose time is over, and
 * deletes a single-call link on its first read. The constructor runs Fix, which rekeys rows whose
 * Hash still equals their Uid through the same hash lookup and Save. GetSharedEntities and
 * GetLinks by user skip that check, so they can return links past their time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL LinkItemRepository: shared links (table SharedLinks). A link
    /// whose lifetime or expiration date is over is deleted when it is read.
    /// </summary>
    public sealed class LinkItemRepository : RepositoryBase, ILinkItemRepository
    {
        /// <summary>
        /// Column list shared by every read. Dapper fills LinkItem by matching these names, and the
        /// trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private const string Select = @"SELECT ""Id"",""Hash"",""Uid"",""EntityId"",""LifeTime"",""Timestamp"",""UserId"",""AccessType"",""EntityType"",""Password"",""ExpirationDate"" FROM public.""SharedLinks"" ";

        public LinkItemRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            // Runs on every construction, so each new repository issues the Fix queries before it
            // is used, and CheckLink may delete links it reads there.
            Fix();
        }

        public void DeleteByHash(string hash)
        {
            using var connection = GetConnection();
            // Removes every row carrying this hash, whatever its owner or lifetime.
            connection.Execute(@"DELETE FROM public.""SharedLinks"" WHERE ""Hash"" = :hash", new { hash });
        }

        /// <summary>
        /// A link is keyed by the hash of its settings: saving the same settings again returns the
        /// stored link (its access type and uid brought up to date).
        /// </summary>
        public LinkItem Save(LinkItem item)
        {
            // Used when the caller passes a stored Id: the row is found by Id and its hash is
            // rewritten to match the current settings.
            const string sqlUpdate = @"UPDATE public.""SharedLinks"" SET ""AccessType""=:accessType,""ExpirationDate""=:ExpirationDate,""Password""=:Password,""Hash""=:hash WHERE ""Id"" = :id";
            // Finds the row by hash and moves it to the caller's access type and uid.
            const string sqlUpdateUp = @"UPDATE public.""SharedLinks"" SET ""AccessType""=:accessType,""ExpirationDate""=:ExpirationDate,""Password""=:Password,""Uid""=:uid WHERE ""Hash"" = :hash";
            // Runs in one round trip: update by hash, insert only when no row has the hash, then
            // read the Id. The final SELECT is the only statement that returns rows, so it
            // supplies the value ExecuteScalar returns.
            const string sqlUpsert = sqlUpdateUp + @";
                INSERT INTO public.""SharedLinks"" (""Uid"",""Hash"",""EntityId"",""LifeTime"",""UserId"",""AccessType"",""EntityType"",""ExpirationDate"",""Password"")
                SELECT :uid,:hash,:EntityId,:lifeTime,:UserId,:accessType,:entityType,:ExpirationDate,:Password WHERE NOT EXISTS (SELECT 1 FROM public.""SharedLinks"" sl WHERE sl.""Hash""=:hash);
                SELECT ""Id"" FROM public.""SharedLinks"" sl WHERE sl.""Hash""=:hash LIMIT 1";

            var hash = GetHash(item);
            // GetLinkByHash runs CheckLink, so a stored link with this hash that is past its time,
            // or is single-call, is deleted here and oldLink is null. Saving the same single-call
            // settings twice therefore inserts a fresh link.
            var oldLink = GetLinkByHash(hash);

            using (var connection = GetConnection())
            {
                var uid = item.GetKey();
                // A uid from the caller gives way to the stored link's uid, which makes the uid
                // comparison below false, so only an access-type change triggers the update. With
                // no uid, the generated key is used and may move the stored link to it.
                if (!string.IsNullOrEmpty(item.Uid))
                {
                    if (oldLink != null)
                        item.Uid = oldLink.Uid;
                    uid = item.Uid;
                }
                else
                {
                    item.Uid = uid;
                }

                var parameters = new
                {
                    id = item.Id,
                    uid,
                    hash,
                    item.EntityId,
                    lifeTime = (int)item.LifeTime,
                    accessType = (int)item.AccessType,
                    entityType = (int)item.EntityType,
                    item.UserId,
                    item.ExpirationDate,
                    item.Password
                };

                // A positive Id takes precedence over the hash match, so the update by Id runs
                // even when oldLink was found.
                if (item.Id > 0)
                {
                    connection.Execute(sqlUpdate, parameters);
                }
                else if (oldLink != null)
                {
                    // The stored link is returned instead of item, carrying item's Version. When
                    // neither access type nor uid differs, nothing is written.
                    oldLink.Version = item.Version;
                    if (oldLink.AccessType != item.AccessType || oldLink.Uid != uid)
                    {
                        connection.Execute(sqlUpdateUp, parameters);
                        oldLink.AccessType = item.AccessType;
                    }
                    return oldLink;
                }

                item.Id = connection.ExecuteScalar<long>(sqlUpsert, parameters);
            }

            // A single-call link is not read back, since reading it removes it.
            if (item.LifeTime == LinkLifeTimeType.SingleCall)
                return item;

            // GetLink(long) runs CheckLink but returns the row even when it has just deleted it,
            // so a link saved already expired comes back once and is gone afterwards.
            return GetLink(item.Id);
        }

        /// <summary>
        /// UserId and Uid are not part of the key, so two users sharing one entity with the same
        /// settings get the same hash. A null Password or ExpirationDate becomes an empty segment
        /// between underscores, and the date is formatted with the current culture.
        /// </summary>
        private static string GetHash(LinkItem item)
        {
            return StringHelper.GetSha1Hash($"{item.EntityId}_{item.LifeTime}_{item.EntityType}_{item.Password}_{item.ExpirationDate}_{item.AccessType}");
        }

        /// <summary>
        /// Deletes the link when its time is over (a single-call link on its first read) and then
        /// returns true.
        /// </summary>
        private bool CheckLink(LinkItem item)
        {
            // A past ExpirationDate removes a link of any lifetime. Lifetimes not listed in the
            // switch are removed only by it.
            var needRemove = item.ExpirationDate.HasValue && item.ExpirationDate.Value < DateTime.UtcNow;
            switch (item.LifeTime)
            {
                case LinkLifeTimeType.SingleCall:
                    needRemove = true;
                    break;
                case LinkLifeTimeType.Week:
                    // Each case adds its span to Timestamp and compares the result with UtcNow.
                    // For example, a Day link stamped 10:00 yesterday is removed once the time
                    // passes 10:00 today.
                    needRemove |= item.Timestamp.AddDays(7) < DateTime.UtcNow;
                    break;
                case LinkLifeTimeType.Day:
                    needRemove |= item.Timestamp.AddDays(1) < DateTime.UtcNow;
                    break;
                case LinkLifeTimeType.Year:
                    needRemove |= item.Timestamp.AddYears(1) < DateTime.UtcNow;
                    break;
                case LinkLifeTimeType.Month:
                    needRemove |= item.Timestamp.AddMonths(1) < DateTime.UtcNow;
                    break;
                case LinkLifeTimeType.OneHour:
                    needRemove |= item.Timestamp.AddHours(1) < DateTime.UtcNow;
                    break;
                case LinkLifeTimeType.FiveMinutes:
                    needRemove |= item.Timestamp.AddMinutes(5) < DateTime.UtcNow;
                    break;
            }
            if (needRemove)
                DeleteLink(item.Uid);
            return needRemove;
        }

        public void DeleteLink(long[] ids, EntityTypes type)
        {
            // No query is sent when FastAny finds no ids.
            if (!ids.FastAny())
                return;
            using var connection = GetConnection();
            connection.Execute(@"DELETE FROM public.""SharedLinks"" WHERE ""EntityId"" = ANY (:ids) AND ""EntityType""=:type", new { ids, type = (int)type });
        }

        public void Delete(long id)
        {
            using var connection = GetConnection();
            connection.Execute(@"DELETE FROM public.""SharedLinks"" WHERE ""Id""=:id", new { id });
        }

        public void DeleteLink(string uid, User user = null)
        {
            var where = new List<string> { @"""Uid"" = :uid" };
            // With a user, only that user's link with this uid is deleted. Without one, userId is
            // sent as null and the clause is left out.
            if (user != null)
                where.Add(@"""UserId"" = :userId");
            using var connection = GetConnection();
            connection.Execute(@"DELETE FROM public.""SharedLinks"" " + SqlHelper.GetWhere(where), new { uid, userId = user?.Id });
        }

        public List<long> GetSharedEntities(List<long> ids, EntityTypes entityType)
        {
            return GetSharedEntities(ids, entityType, null);
        }

        public List<long> GetSharedEntities(List<long> ids, EntityTypes entityType, long userId)
        {
            return GetSharedEntities(ids, entityType, (long?)userId);
        }

        /// <summary>
        /// Entities among ids shared to a user (only userId's own rights when given), to a role or
        /// by a public link.
        /// </summary>
        private List<long> GetSharedEntities(List<long> ids, EntityTypes entityType, long? userId)
        {
            // The user filter applies only to UserAccessRights. Role rights and links count for
            // any user.
            var byUser = userId.HasValue ? @"ua.""UserId""=:userId AND " : string.Empty;
            // UNION removes duplicates, so an entity shared several ways appears once. Only links
            // whose LifeTime is 10 or 11 count, and CheckLink is not run, so such a link past its
            // ExpirationDate still counts.
            var sql = $@"SELECT ua.""EntityId"" FROM public.""UserAccessRights"" ua WHERE {byUser}ua.""EntityType""=:type AND ua.""EntityId"" = ANY (:ids)
                UNION SELECT ra.""EntityId"" FROM public.""RoleAccessRights"" ra WHERE ra.""EntityType""=:type AND ra.""EntityId"" = ANY (:ids)
                UNION SELECT sl.""EntityId"" FROM public.""SharedLinks"" sl WHERE sl.""EntityType""=:type AND sl.""EntityId"" = ANY (:ids) AND sl.""LifeTime"" IN (10,11)";
            using var connection = GetConnection();
            return connection.Query<long>(sql, new { ids = ids.ToArray(), type = (int)entityType, userId }).ToList();
        }

        public LinkItem GetLinkByHash(string hash)
        {
            LinkItem item;
            using (var connection = GetConnection())
                item = connection.QueryFirstOrDefault<LinkItem>(Select + @"WHERE ""Hash""=:hash", new { hash });
            // CheckLink returns true for every single-call link, so this lookup never returns one
            // and deletes it instead.
            if (item == null || CheckLink(item))
                return null;
            return item;
        }

        public LinkItem GetLink(string uid, AccessType? accessType = null)
        {
            var where = new List<string> { @"""Uid""=:uid" };
            // The operator comes from GetRightsCondition, and the numeric access value is written
            // into the SQL text.
            if (accessType != null)
                where.Add($@"""AccessType""{accessType.Value.GetRightsCondition()}{(int)accessType.Value}");
            LinkItem item;
            using (var connection = GetConnection())
                item = connection.QueryFirstOrDefault<LinkItem>(Select + SqlHelper.GetWhere(where), new { uid });
            // An expired link is deleted and not returned; a SingleCall link is deleted on this
            // lookup but still returned once.
            if (item != null && CheckLink(item) && (item.LifeTime != LinkLifeTimeType.SingleCall || item.ExpirationDate < DateTime.UtcNow))
                return null;
            return item;
        }

        public LinkItem GetLink(long id)
        {
            LinkItem item;
            using (var connection = GetConnection())
                item = connection.QueryFirstOrDefault<LinkItem>(Select + @"WHERE ""Id""=:id", new { id });
            // The check's result is ignored, so a link deleted here is still returned to the
            // caller.
            if (item != null)
                CheckLink(item);
            return item;
        }

        public List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null)
        {
            // CheckLink is not run here, so expired and single-call links are listed and left in
            // place.
            var where = new List<string> { @"""UserId""=:UserId" };
            if (entityType != null)
                where.Add(@"""EntityType""=:entityType");
            using var connection = GetConnection();
            return connection.Query<LinkItem>(Select + SqlHelper.GetWhere(where), new { UserId = userId, entityType = (int?)entityType }).ToList();
        }

        /// <summary>
        /// Links stored with their uid as hash get the hash of their settings (or are dropped when
        /// a link with that hash exists).
        /// </summary>
        private void Fix()
        {
            List<LinkItem> items;
            using (var connection = GetConnection())
                items = connection.Query<LinkItem>(Select + @"WHERE ""Uid""=""Hash""").ToList();
            foreach (var item in items)
            {
                // A link that CheckLink deletes needs no new hash.
                if (CheckLink(item))
                    continue;
                var hash = GetHash(item);
                if (GetLinkByHash(hash) != null)
                {
                    // Deletes by Uid, and because this row's Hash equals its Uid, this removes the
                    // row itself along with any other row sharing that uid.
                    DeleteLink(item.Hash);
                }
                else
                {
                    item.Hash = hash;
                    // The row has a positive Id, so Save takes the update-by-Id path and stores
                    // the new hash under the existing uid.
                    Save(item);
                }
            }
        }

        public List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes)
        {
            var where = new List<string>();
            if (userId.HasValue)
                where.Add(@"""UserId""=:UserId");
            where.Add(@"""EntityType""=:entityType");
            where.Add(@"""EntityId"" = ANY (:ids)");
            if (lifeTimes.FastAny())
                where.Add(@"""LifeTime"" IN (" + string.Join(",", lifeTimes.Select(x => (int)x)) + ")");
            List<LinkItem> items;
            using (var connection = GetConnection())
                items = connection.Query<LinkItem>(Select + SqlHelper.GetWhere(where), new { ids = ids.ToArray(), entityType = (int)entityType, UserId = userId }).ToList();
            // Filters in memory through CheckLink, so each expired or single-call link read here
            // is deleted and left out of the result.
            return items.Where(item => !CheckLink(item)).ToList();
        }
    }
}
