/*
 * Reads and writes per-owner contact recommendations in a PostgreSQL table through Dapper, each
 * method opening its own connection from the base class. Save upserts a batch by sending one array
 * per column and unnesting them back into rows. The read methods join recommendations to contacts
 * and return only enabled rows. The switch-off methods disable rows rather than delete them, and
 * Save never re-enables such a row, because its update skips disabled rows and its insert skips
 * any pair already stored. ChatUserRecommendationData is the row shape Save builds, and its
 * equality on the owner and contact pair is what removes duplicates before the arrays are sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class ChatUserRecommendationRepository: RepositoryBase, IChatUserRecommendationRepository
    {
        public ChatUserRecommendationRepository (IConnectionProvider connectionProvider)
            : base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// The owner and contact pair acts as the row key: existing enabled pairs get their other
        /// columns overwritten and unknown pairs are inserted. An empty list still sends the
        /// statement, but the unnest then yields no rows.
        /// </summary>
        public void Save (List<ChatUserRecommendation> items)
        {
            // The update and the insert see the rows as they were before the statement, so the
            // update only touches pairs that already existed and skips rows just inserted.
            const string query = @" WITH t AS (SELECT * FROM unnest(:OwnerIds, :Names, :ContactIds, :Enables, :UserIds, :Types) AS x(""OwnerId"",""Name"",""ContactId"",""Enable"",""UserId"",""Type"")),
  upd AS (UPDATE public.""ChatUserRecommendations"" AS cur SET ""Name""=t.""Name"",""Enable""=t.""Enable"",""UserId""=t.""UserId"",""Type""=t.""Type""
  FROM t WHERE t.""OwnerId"" =cur.""OwnerId"" AND t.""ContactId""=cur.""ContactId"" AND cur.""Enable"" <> false)
  INSERT INTO public.""ChatUserRecommendations""
  (""OwnerId"",""Name"",""ContactId"",""Enable"",""UserId"",""Type"")
  SELECT t.""OwnerId"",t.""Name"",t.""ContactId"",t.""Enable"",t.""UserId"",t.""Type""
   FROM t
  WHERE NOT EXISTS
   (SELECT ""Id"" FROM public.""ChatUserRecommendations"" cur
    WHERE t.""OwnerId"" =cur.""OwnerId"" AND t.""ContactId""=cur.""ContactId"")";

            using (var conn = GetConnection()) {
                // The second Distinct compares rows only by ContactId and OwnerId and keeps the
                // first of each pair. For example, two items for owner 5 and contact 9 named "A"
                // and "B" leave just "A". Without it, both copies would be inserted, or both would
                // try to update the same row.
                var param = new DynamicParameters ();
                // Rows whose UserId equals OwnerId are dropped before the array parameters are
                // built, so an owner is never saved as a recommendation to themselves.
                var rows = items
                    .Distinct ()
                    .Where (x => x.UserId != x.OwnerId)
                    .Select (x => new ChatUserRecommendationData {
                        Id = x.Id,
                        Name = x.Name,
                        UserId = x.UserId,
                        Enable = x.Enable,
                        OwnerId = x.OwnerId,
                        ContactId = x.ContactId,
                        Type = x.RecommendationType
                    })
                    .Distinct ()
                    .ToList ();
                // All six arrays come from the same list in the same order, so position i in each
                // one belongs to the same row when unnest zips them together. Id is not sent, so
                // the insert leaves it to the column default.
                param.Add ("OwnerIds", rows.Select (x => x.OwnerId).ToArray ());
                param.Add ("Names", rows.Select (x => x.Name).ToArray ());
                param.Add ("ContactIds", rows.Select (x => x.ContactId).ToArray ());
                param.Add ("Enables", rows.Select (x => x.Enable).ToArray ());
                param.Add ("UserIds", rows.Select (x => x.UserId).ToArray ());
                param.Add ("Types", rows.Select (x => x.Type).ToArray ());
                conn.Execute (query, param, commandType: CommandType.Text);
            }
        }

        public List<ChatUserRecommendation> Get (long ownerId, List<long> contactIds)
        {
            // With no contact ids, the method returns null instead of an empty list and runs no
            // query, so callers must check for null.
            if (contactIds.FastAny ().Equals (false)) {
                return null;
            }

            var connectionIds = contactIds.ToArray ();

            // The recommendation's Type is aliased to RecommendationType because the contact's
            // Type column is also selected and maps to Type.
            var storageQuery = @"SELECT cur.""Id"",cur.""OwnerId"",cur.""ContactId"",cur.""Name"",cur.""Enable"",
                cur.""Type"" as RecommendationType
                ,cur.""UserId"",cur.""Timestamp"", c.""Jid"", c.""Type"", c.""Position"", c.""Company""

                    FROM public.""ChatUserRecommendations"" cur
                    JOIN public.""Contacts"" c
                    ON c.""Id""=cur.""ContactId""
                    where cur.""OwnerId""=:OwnerId and cur.""Enable""=true
                    and cur.""ContactId"" = ANY (:IdsTable)";

            using var conn = GetConnection ();

            return conn
                .Query <ChatUserRecommendation> (storageQuery, new {
                    OwnerId = ownerId,
                    IdsTable = connectionIds
                }, commandType: CommandType.Text).ToList ();
        }

        /// <summary>
        /// ExecPaging receives the column list and a query template whose {0} marks where the
        /// columns go. The left join keeps contacts that have no user, and COALESCE then reports
        /// their UserType as 0. Rows are ordered only by the code of the name's first character.
        /// Names whose first code falls outside the range from 'А' to 'я' have 1000 added to it.
        /// </summary>
        public EnumerablePaging<ChatUserRecommendation> Get (GetPagingRecommendation request)
        {
            using var conn = GetConnection ();
            return SqlHelper.ExecPaging<ChatUserRecommendation>(request.Paging,
                @"cur.""Id"",cur.""OwnerId"",cur.""ContactId"",cur.""Name"",cur.""Enable"",
                cur.""Type"" as RecommendationType
                ,cur.""UserId"",
                cur.""Timestamp"", c.""Jid"", c.""Type"", COALESCE(u.""Type"", 0) UserType, 
                c.""Email"", c.""PhoneNumber"", c.""BirthDate"" ",
                @"SELECT {0} FROM public.""ChatUserRecommendations"" cur
                JOIN public.""Contacts"" c
                ON c.""Id""=cur.""ContactId""
                LEFT JOIN public.""Users"" u ON u.""ContactId"" = c.""Id""
                where cur.""OwnerId""=:ownerId and cur.""Enable""=true 
                 order by 
                 case when ascii(cur.""Name"") between ascii('А') 
                  and ascii('я') then ascii(cur.""Name"") 
                  else ascii(cur.""Name"")+1000 end",
                conn,
                new { ownerId = request.OwnerId }
            );
        }

        public List<ChatUserRecommendation> GetByContact (long contactId) 
        => GetByContacts(new List<long>{contactId});

        /// <summary>
        /// Unlike Get, there is no owner filter, so matching rows of every owner come back. There
        /// is also no empty check: an empty list matches nothing through ANY.
        /// </summary>
        public List<ChatUserRecommendation> GetByContacts (List<long> contactIds)
        {
            var connectionIds = contactIds.ToArray ();

            var storageQuery = @"SELECT cur.""Id"",cur.""OwnerId"",cur.""ContactId"",cur.""Name"",cur.""Enable"",
                cur.""Type"" as RecommendationType,
                cur.""UserId"",cur.""Timestamp"", c.""Jid"", c.""Type"", c.""Position"", c.""Company""

                    FROM public.""ChatUserRecommendations"" cur
                    JOIN public.""Contacts"" c
                    ON c.""Id""=cur.""ContactId""
                    where cur.""ContactId"" = ANY (:IdsTable)
                    AND cur.""Enable""=true order by 
                 case when ascii(cur.""Name"") between ascii('А') 
                  and ascii('я') then ascii(cur.""Name"") 
                  else ascii(cur.""Name"")+1000 end";

            using var conn = GetConnection();

            return conn.Query<ChatUserRecommendation>(storageQuery, new { IdsTable = connectionIds}, 
            commandType: CommandType.Text).ToList(); 
        }

        /// <summary>
        /// Renames the enabled recommendations of every owner that point at this user. Disabled
        /// rows keep their old name.
        /// </summary>
        public void UpdateName(long userId, string name)
        {
            const string query = @"UPDATE public.""ChatUserRecommendations"" SET ""Name"" = :Name where ""UserId"" = :UserId AND ""Enable"" = true ";

            using var conn = GetConnection();
            conn.Execute(query, new
            {
                UserId = userId,
                Name = name
            },
            commandType: CommandType.Text);
        }

        public void SwitchOff(long ownerId, long contactId)
            => SwitchOff(ownerId, new long[] { contactId});

        /// <summary>
        /// Rows are only flagged as disabled and stay in the table, which stops a later Save from
        /// inserting the same owner and contact pair again.
        /// </summary>
        public void SwitchOff(long ownerId, IEnumerable<long> contactIds)
        {
            var connectionIds = contactIds.ToArray ();

            const string query = @"UPDATE public.""ChatUserRecommendations"" SET ""Enable""=false 
  WHERE ""OwnerId""=:OwnerId AND ""ContactId"" = ANY (:IdsTable)";

            using var conn = GetConnection();
            conn.Query(query, new { IdsTable = connectionIds, OwnerId = ownerId }, 
            commandType: CommandType.Text);
        }

        /// <summary>
        /// Disables the given contacts for all owners at once, not just one owner.
        /// </summary>
        public void SwitchOff (IEnumerable<long> contactIds)
        {
            var connectionIds = contactIds.ToArray();

            const string query = @"UPDATE public.""ChatUserRecommendations"" SET ""Enable"" = false 
 WHERE ""ContactId"" = ANY (:IdsTable) ";

            using var conn = GetConnection();
            conn.Query (query, new { IdsTable = connectionIds },
                commandType: CommandType.Text);
        }

        /// <summary>
        /// Matches on UserId instead of ContactId, so it reaches every contact row of this owner
        /// that points at one of these users.
        /// </summary>
        public void SwitchOffByUser(long ownerId, IEnumerable<long> userIds)
        {
            var connectionIds = userIds.ToArray();

            const string query = @"UPDATE public.""ChatUserRecommendations"" SET ""Enable""=false 
  WHERE ""OwnerId""=:OwnerId AND ""UserId"" = ANY (:IdsTable)";

            using var conn = GetConnection();
            conn.Query(query, new { IdsTable = connectionIds, OwnerId = ownerId },
            commandType: CommandType.Text);
        }
    }

    /// <summary>
    /// Row shape for Save. Its equality defines which items count as duplicates there.
    /// </summary>
    sealed class ChatUserRecommendationData
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }
        public bool Enable { get; set; }
        /// <summary>
        /// This value is nullable. In Save, a null UserId never equals OwnerId, so such rows pass
        /// the self-recommendation filter and are kept.
        /// </summary>
        public long? UserId { get; set; }
        public int Type { get; set; }
        public override bool Equals (object obj)
        {
            if (obj == this)
                return true;

            var item = obj as ChatUserRecommendationData;

            if (item == null) {
                return false;
            }

            // Name, Enable, UserId, Type and Id are ignored, so two rows for the same pair are
            // equal even when every other field differs.
            return ContactId == item.ContactId && OwnerId == item.OwnerId;
        }

        public override int GetHashCode ()
        {
            // The hash is built from the same two fields Equals uses, so equal rows share a hash.
            // For example, contact 9 and owner 5 hash the string "9_5".
            return string.Format ("{0}_{1}", ContactId, OwnerId).GetHashCode ();
        }
    }
}
