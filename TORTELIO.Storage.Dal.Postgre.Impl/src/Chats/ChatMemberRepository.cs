/*
 * Reads and writes chat group membership rows in the ChatMembers table, joined to Users so each
 * returned ChatMember also carries the user's name, login and contact id. A member is found either
 * by group uid plus jid or by group uid plus user id. Each database call opens its own connection
 * from RepositoryBase and disposes it before returning, and no transaction spans several calls or
 * several list items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Dal;
using Dapper;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ChatMemberRepository : RepositoryBase, IChatMemberRepository
    {
        /// <summary>
        /// Shared column list for lookups; callers append their own WHERE clause. The INNER JOIN
        /// drops any membership whose UserId has no Users row, so such members are invisible to
        /// every lookup built on this query.
        /// </summary>
        private const string SelectQuery = @"SELECT cm.""Id"" ,cm.""GroupUid""  ,cm.""Jid"" ,cm.""Joined"" ,cm.""UntilDate"" ,cm.""IsEnabled"",cm.""IsAdmin"",cm.""CanSendMessages"",cm.""CanSendNotification"",cm.""UserId"",cm.""Roles"",cm.""State"",cu.""Name"" as Name,cu.""Login"" as Login,cu.""ContactId"" as ContactId FROM public.""ChatMembers"" AS cm   INNER JOIN public.""Users"" AS cu   ON cu.""Id""=cm.""UserId""";

        public ChatMemberRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }


        /// <summary>
        /// Inserts each member in its own statement. The NOT EXISTS guard skips a member whose
        /// GroupUid and Jid pair already exists and leaves that row unchanged. There is no
        /// transaction, so if one insert fails, the items before it stay inserted.
        /// </summary>
        public void Save(List<ChatMember> items)
        {
            using (var db = GetConnection())
            {
                foreach (var item in items)
                {
                    db.Execute(@"INSERT INTO public.""ChatMembers""(""GroupUid"",""Jid"",""UntilDate"",""CanSendMessages"",""CanSendNotification"",""UserId"",""Roles"",""State"",""IsAdmin"")  SELECT :GroupUid,:Jid,:UntilDate,:CanSendMessages,:CanSendNotification,:UserId,:Roles,:State,:IsAdmin WHERE Not EXISTS(SELECT ""Id"" FROM public.""ChatMembers"" AS c  where c.""GroupUid""=:GroupUid AND c.""Jid""=:Jid)",
                        new
                        {
                            item.GroupUid,
                            item.Jid,
                            item.Id,
                            item.CanSendNotification,
                            item.CanSendMessages,
                            IsEnabled = item.IsEnabled,
                            item.UserId,
                            item.UntilDate,
                            item.IsAdmin,
                            item.Roles,
                            item.State
                        }, commandTimeout: 300, commandType: CommandType.Text);
                }
            }
        }

        /// <summary>
        /// Upsert by GroupUid and Jid: the UPDATE rewrites expiry, permissions, roles, state and
        /// admin flag on an existing row, and the guarded INSERT then adds the row only if none
        /// exists. UserId is written only on insert, so an existing member keeps its user. Example:
        /// for a jid already in the group, the UPDATE sets the new State and the INSERT finds the
        /// row and does nothing; for a new jid, the UPDATE matches nothing and the INSERT adds it.
        /// </summary>
        public void SaveWithUpdate(List<ChatMember> items)
        {
            using (var db = GetConnection())
            {
                foreach (var item in items)
                {
                    db.Execute(@"UPDATE  public.""ChatMembers""  SET  ""UntilDate"" = :UntilDate, ""CanSendMessages""= :CanSendMessages,""CanSendNotification""=:CanSendNotification, ""Roles""=:Roles,""State""=:State,""IsAdmin""=:IsAdmin WHERE ""GroupUid""=:GroupUid  AND ""Jid""=:Jid; INSERT INTO public.""ChatMembers"" (""GroupUid"",""Jid"",""UntilDate"",""CanSendMessages"",""CanSendNotification"",""UserId"",""Roles"",""State"",""IsAdmin"") SELECT :GroupUid, :Jid, :UntilDate, :CanSendMessages, :CanSendNotification, :UserId, :Roles, :State, :IsAdmin WHERE NOT EXISTS(SELECT ""Id"" FROM public.""ChatMembers"" c  where c.""GroupUid""=:GroupUid  AND c.""Jid""=:Jid)",
                   new
                   {
                       item.GroupUid,
                       item.Jid,
                       item.Id,
                       item.CanSendNotification,
                       item.CanSendMessages,
                       IsEnabled = item.IsEnabled,
                       item.UserId,
                       item.UntilDate,
                       item.IsAdmin,
                       item.Roles,
                       item.State
                   }, commandTimeout: 300, commandType: CommandType.Text);
                }
            }
        }

        public void SetUntilDate(string groupUid, IEnumerable<string> jids, DateTime untilDate)
        {
            // Empty jids are dropped and duplicates removed before the array is bound. If nothing
            // is left, ANY over an empty array matches no row and nothing is updated.
            var parameter = jids.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
            using (var db = GetConnection())
            {
                db.Execute(
                    @"UPDATE public.""ChatMembers""  SET ""UntilDate"" = :UntilDate WHERE ""GroupUid"" = :GroupUid AND ""Jid"" = ANY (:TableIds)",
                    new { GroupUid = groupUid, TableIds = parameter, UntilDate = untilDate }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }


        public EnumerablePaging<ChatMember> Get(string groupUid, QueryPaging paging = null)
        {
            return Get(new[] { groupUid }, paging);
        }

        /// <summary>
        /// Empty group uids are dropped and duplicates removed, then all members of those groups
        /// are fetched in one query ordered by user name. The column list, which also includes the
        /// user Type, and a template with a {0} slot are passed to SqlHelper.ExecPaging together
        /// with the paging request, which may be null.
        /// </summary>
        public EnumerablePaging<ChatMember> Get(IEnumerable<string> groupUid, QueryPaging paging = null)
        {
            var parameter = groupUid.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
            using (var db = GetConnection())
            {
                return SqlHelper.ExecPaging<ChatMember>(paging,
                         @" cm.""Id"",cm.""GroupUid"",cm.""Jid"",cm.""Joined"" ,cm.""UntilDate"" ,cm.""IsEnabled"",cm.""IsAdmin"",cm.""CanSendMessages"",cm.""CanSendNotification"",cm.""UserId"",cm.""Roles"",cm.""State"",cu.""Name"" as Name,cu.""Login"" as Login,cu.""ContactId"" as ContactId,cu.""Type""",
                     @"SELECT {0} FROM public.""ChatMembers"" AS cm  INNER JOIN public.""Users"" AS cu   ON cu.""Id""=cm.""UserId"" WHERE cm.""GroupUid"" = ANY (@TableIds) ORDER BY cu.""Name"" ",
                    db, new { TableIds = parameter });
            }
        }

        public bool IsMember(string groupUid, long userId)
        {
            return Get(groupUid, userId) != null;
        }

        /// <summary>
        /// A missing member and a non-admin member both give false.
        /// </summary>
        public bool IsAdmin(string groupUid, long userId)
        {
            var member = Get(groupUid, userId);
            return member != null && member.IsAdmin;
        }

        /// <summary>
        /// LIMIT 1 returns a single row even if the user appears twice in the group; with no ORDER
        /// BY, which row comes back is not fixed. Returns null when nothing matches, which IsMember
        /// and IsAdmin rely on.
        /// </summary>
        public ChatMember Get(string groupUid, long userId)
        {
            var query = SelectQuery + @" WHERE cm.""GroupUid""=:groupUid and cm.""UserId""=:userId LIMIT 1";
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<ChatMember>(query, new { groupUid, userId }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public IEnumerable<ChatMember> Get(string groupUid, List<string> jids)
        {
            var query = SelectQuery + @" WHERE cm.""GroupUid""=:groupUid and cm.""Jid"" = ANY (:TableIds) ";

            // Jids are passed through NormalizeJid before matching; Get(groupUid, jid) goes
            // through here too.
            var parameter = jids.Select(x => x.NormalizeJid()).ToArray();
            using (var connection = GetConnection())
            {
                // buffered: true reads all rows before the using block disposes the connection, so
                // the returned sequence can still be enumerated afterwards.
                return connection.Query<ChatMember>(query, new { groupUid, TableIds = parameter }, buffered: true, commandTimeout: 300, commandType: CommandType.Text);
            }
        }


        public ChatMember Get(string groupUid, string jid)
        {
            // Returns null when the jid is not a member of the group.
            return Get(groupUid, new List<string> { jid }).FirstOrDefault();
        }

        public void DeleteMember(string groupUid, long userId)
        {
            using (var db = GetConnection())
            {
                // Removes every row of that user in the group, duplicates included.
                db.Execute(@"DELETE FROM public.""ChatMembers""  WHERE ""GroupUid""=:groupUid and ""UserId""=:userId", new { groupUid, userId }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public void DeleteMember(string groupUid, IEnumerable<string> membersJid)
        {
            // Empty jids are dropped; an empty array deletes nothing.
            var parameter = membersJid
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();
            using (var db = GetConnection())
            {
                db.Execute(@"DELETE FROM public.""ChatMembers""  WHERE ""GroupUid""=:groupUid and ""Jid"" = ANY (:keysTable) ", new { groupUid, keysTable = parameter }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }
        public void Delete(string groupUid)
        {
            using (var db = GetConnection())
            {
                // Removes all members of the group at once.
                db.Execute(@"DELETE FROM public.""ChatMembers""  WHERE ""GroupUid""=:groupUid", new { groupUid }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public void DeleteMember(string groupUid, string jid)
        {
            using (var db = GetConnection())
            {
                db.Execute(@"DELETE FROM public.""ChatMembers""  WHERE ""GroupUid""=:groupUid and ""Jid""=:jid", new { groupUid, jid = jid.NormalizeJid() }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }



        /// <summary>
        /// Lists the jid's memberships across all groups; the jid is compared exactly as passed.
        /// </summary>
        public IEnumerable<ChatMember> GetByJid(string userJid)
        {
            using (var db = GetConnection())
            {
                // Dapper buffers Query results by default, so rows are read before the connection
                // is disposed.
                return db.Query<ChatMember>(
                    SelectQuery + @" WHERE cm.""Jid""=:userJid", new { userJid },
                    commandTimeout: 300,
                    commandType: CommandType.Text
                );
            }
        }

        public IEnumerable<ChatMember> GetById(long userId)
        {
            using (var db = GetConnection())
            {
                return db.Query<ChatMember>(
                    SelectQuery + @" WHERE cm.""UserId""=:userId", new { userId },
                    commandTimeout: 300,
                    commandType: CommandType.Text
                );
            }
        }

        public void UpdateRole(List<ChatMemberRole> items)
        {
            // Items are grouped by GroupUid and IsAdmin, so one UPDATE runs per distinct pair,
            // each on its own connection. Example: jids a and b made admin in group G and c made
            // non-admin in G give two statements, {a,b} true and {c} false. If one jid appears
            // with both flags, both statements run in order of first appearance, and the later one
            // wins.
            foreach (var group in items.GroupBy(x => new { x.GroupUid, x.IsAdmin }).Select(x => new { attr = x.Key, jids = x.Select(c => c.MembersJid) }))
            {

                // Empty jids are dropped; a group left with none updates nothing.
                var parameter = group.jids.Where(x => !string.IsNullOrEmpty(x)).ToArray();
                using (var db = GetConnection())
                {
                    db.Execute(@"UPDATE public.""ChatMembers"" AS cm SET ""IsAdmin""=:isAdmin WHERE  ""GroupUid"" = :groupUid AND cm.""Jid"" = ANY (:keysTable)", new { keysTable = parameter, group.attr.GroupUid, group.attr.IsAdmin }, commandTimeout: 300, commandType: CommandType.Text);
                }
            }
        }

        public void UpdateState(ChatMember member, ChatMemberStates state)
        {
            using (var db = GetConnection())
            {
                // Only the member's GroupUid and Jid locate the row, and the enum is stored as its
                // integer value.
                db.Execute(@"UPDATE public.""ChatMembers"" AS cm SET ""State""=:State WHERE  ""GroupUid"" = :GroupUid AND cm.""Jid"" =:Jid ", new { member.GroupUid, member.Jid, State = (int)state }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public void UpdateProfile(ChatMemberUpdateProfile request)
        {
            using (var db = GetConnection())
            {
                // COALESCE keeps the current column value when the request field is null, so a
                // caller can change one permission and leave the other alone. Example:
                // CanSendMessages false with CanSendNotification null updates only
                // CanSendMessages.
                db.Execute(@"UPDATE public.""ChatMembers"" AS cm SET ""CanSendMessages""= COALESCE(:CanSendMessages,""CanSendMessages""),   ""CanSendNotification""= COALESCE(:CanSendNotification, ""CanSendNotification"") WHERE ""GroupUid"" = :GroupUid AND cm.""Jid"" = :Jid", new { request.CanSendMessages, request.CanSendNotification, Jid = request.UserJid, request.GroupUid }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }
    }
}
