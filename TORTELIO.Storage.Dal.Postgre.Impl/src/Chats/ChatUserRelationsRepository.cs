/*
 * Reads and writes the ChatUserRelations table, whose rows link an owner to a contact with a name,
 * an enable flag, an integer state, an optional user id, JSON and a hold time. Every read starts
 * from the shared _select text and filters on Enable = true. Writes find rows either by the pair
 * (OwnerId, ContactId) or, in Update, by Id. Lists of ids and states are joined into the SQL text
 * as comma-separated literals, while scalar arguments are bound as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class ChatUserRelationsRepository : RepositoryBase, IChatUserRelationsRepository
    {
        #region Ctor
        public ChatUserRelationsRepository(IConnectionProvider connectionProvider) :
            base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        #endregion

        /// <summary>
        /// Upserts a batch of relations keyed by the pair (OwnerId, ContactId): rows whose pair is
        /// new are inserted, rows whose pair already exists are updated. The update sees the rows
        /// as they were before the statement, so a freshly inserted row is never updated again in
        /// the same call.
        /// </summary>
        public void Save(List<ChatUserRelation> items)
        {
            // The CTE t turns the eight parallel arrays into rows, one per index. In upd, COALESCE
            // keeps the stored Json when the incoming value is null, while Name, UserId and HoldTo
            // are overwritten even with null. The insert takes only rows of t whose pair has no
            // matching row, and Type is not written by either branch.
            var sql = $"" +
                $@" WITH t AS (SELECT * FROM unnest(@OwnerIds, @Names, @ContactIds, @Enables, @States, @UserIds, @Jsons, @HoldTos) AS x(""OwnerId"",""Name"",""ContactId"",""Enable"",""State"",""UserId"",""Json"",""HoldTo""))," +
                $" upd AS (UPDATE public.\"ChatUserRelations\" AS cur" +
                $@" SET""Name""=t.""Name"" ,""Enable""=t.""Enable"" ,""State""=t.""State"" ,""UserId""=t.""UserId"" ,""Json"" = COALESCE(t.""Json"", cur.""Json"") ,""HoldTo""=t.""HoldTo""" +
                $@" FROM t WHERE t.""OwnerId"" =cur.""OwnerId"" AND t.""ContactId""=cur.""ContactId"")" +
                $@" INSERT INTO public.""ChatUserRelations"" (""OwnerId"",""Name"",""ContactId"",""Enable"" ,""State"" ,""UserId"",""Json"", ""HoldTo"")" +
                $@" SELECT t.""OwnerId"",t.""Name"",t.""ContactId"",t.""Enable"" ,t.""State"",t.""UserId"" ,t.""Json"",t.""HoldTo""" +
                $@" FROM t where not exists (SELECT ""Id"" FROM public.""ChatUserRelations"" cur " +
                $@"   where t.""OwnerId"" = cur.""OwnerId"" AND t.""ContactId""= cur.""ContactId"") ";

            using IDbConnection connection = GetConnection();

            var parameters = new DynamicParameters();

            // Distinct uses ChatUserRelationData equality, which compares only OwnerId and
            // ContactId, so when two items share a pair only one reaches the array parameters. The
            // incoming Id is copied, but matching is done on the pair, not on Id.
            var rows = items.Select(x => new ChatUserRelationData()
            {
                Id = x.Id,
                Name = x.Name,
                UserId = x.UserId,
                Json = x.Json,
                Enable = x.Enable,
                OwnerId = x.OwnerId,
                ContactId = x.ContactId,
                State = (int)x.State,
                HoldTo = x.HoldTo

            }).Distinct().ToList();
            // Every array is projected from the same rows list in the same order, so index i in
            // each array describes one relation, and unnest relies on that alignment. With an
            // empty items list every array is empty, t has no rows and the statement changes
            // nothing.
            parameters.Add("OwnerIds", rows.Select(x => x.OwnerId).ToArray());
            parameters.Add("Names", rows.Select(x => x.Name).ToArray());
            parameters.Add("ContactIds", rows.Select(x => x.ContactId).ToArray());
            parameters.Add("Enables", rows.Select(x => x.Enable).ToArray());
            parameters.Add("States", rows.Select(x => x.State).ToArray());
            parameters.Add("UserIds", rows.Select(x => x.UserId).ToArray());
            parameters.Add("Jsons", rows.Select(x => x.Json).ToArray());
            parameters.Add("HoldTos", rows.Select(x => x.HoldTo).ToArray());
            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Fills in the user id on relations that point at the user's contact, but only where
        /// UserId is still NULL, so rows already linked to a user keep their value. The update is
        /// not limited to one owner or to enabled rows.
        /// </summary>
        public void SetUserId(User user)
        {
            using (IDbConnection connection = GetConnection())
            {
                var sql = $"UPDATE public.\"ChatUserRelations\" SET \"UserId\"=:UserId " +
                    $@"  WHERE ""ContactId"" = :ContactId AND ""UserId"" IS NULL";

                connection.Execute(sql, new { ContactId = user.ContactId.Value, UserId = user.Id });
            }
        }

        public List<ChatUserRelation> GetPosState(long ownerId) => GetPosState(new List<long> { ownerId });

        /// <summary>
        /// Returns enabled relations of the given owners whose State is above -1, sorted by Name.
        /// The ids are written into the SQL text, so [3, 7] becomes IN (3,7). When FastAny finds no
        /// ids, the method returns null instead of an empty list.
        /// </summary>
        public List<ChatUserRelation> GetPosState(List<long> ownerIds)
        {
            if (!ownerIds.FastAny()) return null;

            var ownerIdsStr = string.Join(",", ownerIds);

            var sql = $"{ _select } where cur.\"Enable\" = true " +
                $@" AND cur.""OwnerId"" IN ({ownerIdsStr}) AND cur.""State"">-1 order by " +
                $@"  cur.""Name""";

            using IDbConnection connection = GetConnection();

            return connection.Query<ChatUserRelation>(sql, new { OwnerList = ownerIdsStr }, commandType: CommandType.Text).ToList();
        }


        /// <summary>
        /// Returns enabled relations of one owner in any state, sorted by Name; unlike GetPosState,
        /// it keeps negative states. Dapper drops the leading colon from the parameter name, so the
        /// value binds to :ownerId in the SQL.
        /// </summary>
        public List<ChatUserRelation> Get(long ownerId)
        {
            var sql = $"{ _select } where cur.\"Enable\" = true AND cur.\"OwnerId\"=:ownerId " +
                $@" order BY cur.""Name""";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":ownerId", ownerId);

            return connection.Query<ChatUserRelation>(sql, parameters, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Passes null for the states list; FirstOrDefault returns null when no enabled row with
        /// this pair exists.
        /// </summary>
        public ChatUserRelation Get(long ownerId, long contactId)
        {
            return Get(new List<long> { ownerId }, new List<long> { contactId }, null).FirstOrDefault();
        }

        /// <summary>
        /// Returns enabled relations for any listed owner combined with any listed contact. The
        /// State clause is added only when states has items, so int values 0 and 2 add AND
        /// cur."State" IN (0,2). Every value is inlined, so the query runs with an empty parameter
        /// object.
        /// </summary>
        public List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds, List<ChatUserRelationState> states)
        {
            var strOwnerIds = string.Join(",", ownerIds);

            var stateFilter = states.FastAny() ? " AND cur.\"State\" IN (" + string.Join(",", states.Select(x => (int)x)) + ") " : "";

            var strContactIds = string.Join(",", contactIds);

            var sql = $"{ _select } where cur.\"Enable\" = true " +
                $@" " +
                $@" AND cur.""OwnerId"" IN ({strOwnerIds}) " +
                $@" " +
                $@" {stateFilter} " +
                $@"" +
                $@" AND cur.""ContactId"" IN ({strContactIds})" +
                $@" order by " +
                $@"  cur.""Name""";

            using IDbConnection connection = GetConnection();

            return connection.Query<ChatUserRelation>(sql, new { }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Sets the state of the one pair regardless of Enable; a pair that matches no row updates
        /// nothing and raises no error.
        /// </summary>
        public void UpdateState(long ownerId, long contactId, ChatUserRelationState state)
        {
            var sql = $"UPDATE public.\"ChatUserRelations\"" +
                $@" " +
                $@" SET ""State"" = :state" +
                $@" WHERE ""OwnerId""=:ownerId AND ""ContactId""=:contactId ";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":ownerId", ownerId);
            parameters.Add(":contactId", contactId);
            parameters.Add(":state", (int)state);

            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Applies the same change for one owner across several contacts; contactIds [5, 8] give
        /// ContactId IN (5,8).
        /// </summary>
        public void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state)
        {
            var contacts = string.Join(",", contactIds);

            var sql = $"UPDATE public.\"ChatUserRelations\"" +
                $@" " +
                $@" SET ""State"" = :state" +
                $@" WHERE ""OwnerId"" = :ownerId " +
                $@" " +
                $@" AND ""ContactId"" IN ({contacts}) ";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":ownerId", ownerId);
            parameters.Add(":state", (int)state);

            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Handles the reverse case, one contact across several owners. Joining the one-element
        /// array { owners } yields owners unchanged, so owner ids [4, 9] give OwnerId IN (4,9).
        /// </summary>
        public void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state)
        {
            var owners = string.Join(",", ownerId);

            var sql = $"UPDATE public.\"ChatUserRelations\"" +
                      $@" " +
                      $@" SET ""State"" = :state" +
                      $@" WHERE ""OwnerId"" IN ({string.Join(",", new[] { owners })}) " +
                      $@" " +
                      $@" AND ""ContactId""  = :ContactId ";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":ContactId", contactId);
            parameters.Add(":state", (int)state);

            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Writes HoldTo for one pair; passing null stores NULL and so clears the hold. State and
        /// the other columns keep their values.
        /// </summary>
        public void Hold(long ownerId, long contactId, DateTime? holdTo)
        {
            var sql = $"UPDATE public.\"ChatUserRelations\"" +
                $@" " +
                $@" SET ""HoldTo""=:holdTo" +
                $@" WHERE ""OwnerId""=:ownerId AND ""ContactId""=:contactId";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":ownerId", ownerId);
            parameters.Add(":contactId", contactId);
            parameters.Add(":holdTo", holdTo);

            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Matches by Id, not by the pair, and rewrites only State, Name, Enable and HoldTo; UserId
        /// and Json keep their stored values.
        /// </summary>
        public void Update(ChatUserRelation chatUserRelation)
        {
            var sql = $"UPDATE public.\"ChatUserRelations\"" +
                $@" " +
                $@" SET ""State"" = :state, ""Name""=:name,""Enable""=:Enable,""HoldTo""=:HoldTo" +
                $@" WHERE ""Id""=:Id";

            using var connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":Id", chatUserRelation.Id);
            parameters.Add(":name", chatUserRelation.Name);
            parameters.Add(":Enable", chatUserRelation.Enable);
            parameters.Add(":state", (int)chatUserRelation.State);
            parameters.Add(":HoldTo", chatUserRelation.HoldTo);

            connection.Execute(sql, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Skips null owner ids. Returns null when no owner id has a value or when states has no
        /// items, so both lists must hold something before a query runs.
        /// </summary>
        public List<ChatUserRelation> Get(List<long?> ownerIds, List<ChatUserRelationState> states)
        {
            if (!ownerIds.FastAny(x => x.HasValue) || !states.FastAny()) return null;

            var ownerIdsStr = string.Join(",", ownerIds.Where(x => x.HasValue));

            var statesStr = string.Join(",", states.Select(x => (int)x));

            var sql = $"{ _select} WHERE cur.\"Enable\" = true " +
                $@" AND cur.""OwnerId"" IN ({ownerIdsStr}) AND cur.""State"" IN ({statesStr}) order by cur.""Name""";

            using IDbConnection connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":OwnerList", ownerIdsStr);

            return connection.Query<ChatUserRelation>(sql, parameters, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Holds the column list and join shared by every read. The inner JOIN drops relations
        /// whose ContactId has no Contacts row and adds Jid and Type next to the relation columns.
        /// Callers append their WHERE clause right after the trailing space.
        /// </summary>
        private static string _select =
                    "SELECT cur.\"Id\"," +
                    $@" cur.""OwnerId"",cur.""ContactId"",cur.""Name"",
                    " +
                    $@" cur.""Enable"",cur.""State"",cur.""UserId"",cur.""Json"",cur.""Timestamp"",cur.""HoldTo"",
                    " +
                    $@" c.""Jid"", c.""Type"" FROM public.""ChatUserRelations"" AS" +
                    $@" " +
                    $@"  cur" +
                    $@"  " +
                    $@"  JOIN public.""Contacts"" AS c " +
                    $@" " +
                    $@" ON c.""Id""=cur.""ContactId"" ";

        /// <summary>
        /// Returns enabled relations that point at one contact, across every owner, with State in
        /// the given list. Unlike the other reads, it sets no ORDER BY.
        /// </summary>
        public List<ChatUserRelation> GetByContact(long contactId, IEnumerable<ChatUserRelationState> states)
        {
            var statesString = string.Join(",", states.Select(x => (int)x));

            var sql = $"{ _select} " +
                $@"WHERE cur.""Enable"" = true" +
                $@" AND cur.""ContactId"" = :contactId " +
                $@"  AND cur.""State"" IN ({statesString})";

            using IDbConnection connection = GetConnection();

            var parameters = new DynamicParameters();
            parameters.Add(":contactId", contactId);

            return connection.Query<ChatUserRelation>(sql, parameters, commandType: CommandType.Text).ToList();
        }

    }
}
