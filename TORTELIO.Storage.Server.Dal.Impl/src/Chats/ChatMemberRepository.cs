/*
 * Stores and queries chat group membership rows in SQL Server through Dapper, where a member is
 * identified by a group uid together with either a jid or a user id. Every method opens its own
 * connection from GetConnection and disposes it before returning, so no state is shared between
 * calls and multi-item writes run as separate statements without a common transaction. Reads build
 * on one shared SELECT joined to the Users table, and callers append their own WHERE clause.
 * Methods that take a list of keys turn it into a DataTable sent as a table-valued parameter of
 * type [dbo].[ListOfStrings], which the SQL reads through its Id column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
    public class ChatMemberRepository: RepositoryBase, IChatMemberRepository
    {
        /// <summary>
        /// Base query for single-member and per-user lookups; it ends after the join so callers can
        /// append a WHERE clause, and it adds the user's Name, Login and ContactId from Users to
        /// each member row.
        /// </summary>
        private static string SelectQuery = @"SELECT cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Jid]
						  ,cm.[Joined]
						  ,cm.[UntilDate]
						  ,cm.[IsEnabled]
						  ,cm.[IsAdmin]
						  ,cm.[CanSendMessages]
						  ,cm.[CanSendNotification]
						  ,cm.[UserId]
						  ,cm.[Roles]
						  ,cm.[State]
						  ,cu.[Name] as Name
						  ,cu.[Login] as Login
						  ,cu.[ContactId] as ContactId
						FROM [dbo].[ChatMembers] cm with(nolock) 
						INNER JOIN [dbo].[Users] cu with(nolock)  ON cu.Id=cm.UserId";

        /// <summary>
        /// Uses the connection name constant for the storage server database; GetConnection relies
        /// on it.
        /// </summary>
        public ChatMemberRepository()
			: base(ConstsRepositories.R7StorageServerConnection)
		{

		}
        /// <summary>
        /// Inserts each item only if no row with the same GroupUid and Jid exists, so existing
        /// members are left untouched rather than duplicated. Each item is a separate statement on
        /// the same open connection.
        /// </summary>
        public void Save(List<ChatMember> items)
        {
            // The NOT EXISTS guard makes the insert conditional per row; Joined, IsEnabled and Id
            // are not set here and come from the table.
            var scr = @"INSERT INTO [dbo].[ChatMembers]
				   ([GroupUid]
				   ,[Jid]
				   ,[UntilDate]
				   ,[CanSendMessages]
				   ,[CanSendNotification]
				   ,[UserId]
				   ,[Roles]
				   ,[State]
				   ,[IsAdmin])
			 SELECT 
				   @GroupUid
				   ,@Jid
				   ,@UntilDate
				   ,@CanSendMessages
				   ,@CanSendNotification
				   ,@UserId
					,@Roles
					,@State
				   ,@IsAdmin
                   WHERE Not EXISTS(SELECT TOP 1 1 FROM [dbo].[ChatMembers] c with(nolock) where c.[GroupUid]=@GroupUid AND c.[Jid]=@Jid)";

            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    conn.Execute(scr, new
                    {
                        item.GroupUid,
                        item.Jid,
                        item.Id,
                        item.CanSendNotification,
                        item.CanSendMessages,
                        item.IsEnabled,
                        item.UserId,
                        item.UntilDate,
                        item.IsAdmin,
                        item.Roles,
                        item.State
                    });
                }

            }
        }

        /// <summary>
        /// Upsert per item: inserts when the (GroupUid, Jid) pair is new, otherwise updates the
        /// existing row. For example, with one new item and one already stored, the first is
        /// inserted and the second gets its UntilDate, flags, Roles, State and IsAdmin overwritten,
        /// while its UserId stays as stored.
        /// </summary>
        public void SaveWithUpdate(List<ChatMember> items)
        {

            // OUTPUT into the table variable records whether the guarded INSERT produced a row; an
            // empty table variable means the pair already existed, which is what triggers the
            // UPDATE branch.
            var scr = @"DECLARE @Inserted  TABLE ([GroupUid] NVARCHAR(255),[Jid] VARCHAR(255))

                INSERT INTO [dbo].[ChatMembers]
				   ([GroupUid],[Jid],[UntilDate],[CanSendMessages],[CanSendNotification],[UserId],[Roles],[State],[IsAdmin])

             OUTPUT [INSERTED].[GroupUid], [INSERTED].[Jid] INTO @Inserted
			 SELECT @GroupUid, @Jid, @UntilDate, @CanSendMessages, @CanSendNotification, @UserId, @Roles, @State, @IsAdmin
             WHERE NOT EXISTS(SELECT TOP 1 1 
                              FROM [dbo].[ChatMembers] c with(nolock) 
                              where c.[GroupUid]=@GroupUid 
                                AND c.[Jid]=@Jid)

			IF NOT EXISTS(SELECT * FROM @inserted)
				UPDATE  [dbo].[ChatMembers] 
                   SET  [UntilDate] = @UntilDate, 
						[CanSendMessages]= @CanSendMessages,
						[CanSendNotification]=@CanSendNotification,
						[Roles]=@Roles,
						[State]=@State,
						[IsAdmin]=@IsAdmin 
               WHERE [GroupUid]=@GroupUid  AND [Jid]=@Jid";

            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    conn.Execute(scr, new
                    {
                        item.GroupUid,
                        item.Jid,
                        item.Id,
                        item.CanSendNotification,
                        item.CanSendMessages,
                        item.IsEnabled,
                        item.UserId,
                        item.UntilDate,
                        item.IsAdmin,
                        item.Roles,
                        item.State
                    });
                }

            }
        }

        /// <summary>
        /// Sets one expiry date on several members of a group in a single UPDATE.
        /// </summary>
        public void SetUntilDate(string groupUid, IEnumerable<string> jids, DateTime untilDate)
        {
            // Null or empty jids are dropped and duplicates removed; anonymous types compare by
            // value, so ["a", "", "a", "b"] becomes the two rows "a" and "b".
            var _keysTable = jids
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => new { Id = x })
                .Distinct()
                .ToDataTable()
                .AsTableValuedParameter("[dbo].[ListOfStrings]");

            var scr = @" 
				UPDATE [dbo].[ChatMembers]  SET [UntilDate] = @UntilDate
				WHERE [GroupUid] = @GroupUid 
                  AND [Jid] IN (SELECT [Id] FROM @TableIds)
				";

            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = groupUid, TableIds = _keysTable, UntilDate = untilDate});
            }
        }

        /// <summary>
        /// Convenience overload that wraps a single group uid and defers to the multi-group query.
        /// </summary>
        public EnumerablePaging<ChatMember> Get(string groupUid, QueryPaging paging = null)
        {
            return Get(new[] { groupUid }, paging);
        }

        /// <summary>
        /// Returns the members of all given groups, ordered by user name, as a paged result.
        /// </summary>
        public EnumerablePaging<ChatMember> Get(IEnumerable<string> groupUid, QueryPaging paging = null)
        {
            // Null or empty uids are skipped and duplicates removed before the uids are sent as
            // the table parameter.
            var _keysTable = groupUid
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => new { Id = x })
                .Distinct()
                .ToDataTable()
                .AsTableValuedParameter("[dbo].[ListOfStrings]");

            using (var conn = GetConnection())
            {


                // The column list and a query template holding a {0} placeholder are passed
                // separately to SqlHelper.ExecPaging together with the paging settings; this
                // column list also includes the user's Type, which SelectQuery does not.
                var model = SqlHelper
                    .ExecPaging<ChatMember>(paging, @" cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Jid]
						  ,cm.[Joined]
						  ,cm.[UntilDate]
						  ,cm.[IsEnabled]
						  ,cm.[IsAdmin]
						  ,cm.[CanSendMessages]
						  ,cm.[CanSendNotification]
						  ,cm.[UserId]
						  ,cm.[Roles]
						  ,cm.[State]
						  ,cu.[Name] as Name
						  ,cu.[Login] as Login
						  ,cu.[ContactId] as ContactId
                          ,cu.[Type]"
                    , @"SELECT {0} FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu with(nolock)  ON cu.Id=cm.UserId
						WHERE cm.[GroupUid] IN (SELECT [Id] FROM @TableIds) 
						ORDER BY cu.[Name] ", conn, new { TableIds = _keysTable }
                    );

              return model;

            }
        }

        /// <summary>
        /// A member exists when the single-row lookup by group uid and user id finds a row.
        /// </summary>
        public bool IsMember(string groupUid, long userId)
        {
            return Get(groupUid,userId)!=null;
        }

        /// <summary>
        /// Returns false both when the user is not in the group and when the row's IsAdmin is
        /// false.
        /// </summary>
        public bool IsAdmin(string groupUid, long userId)
        {
            var entity = Get(groupUid, userId);
            return entity != null && entity.IsAdmin;
        }

        /// <summary>
        /// Returns the first matching row or null when the user has no membership in the group.
        /// </summary>
        public ChatMember Get(string groupUid, long userId)
        {
            var scr = SelectQuery+ @"
						WHERE cm.[GroupUid]=@groupUid and cm.UserId=@userId";
            using (var conn = GetConnection())
            {
                // Dapper's Query buffers results by default, so rows are read before the
                // connection is disposed.
                return conn.Query<ChatMember>(scr, new { GroupUid = groupUid, userId = userId }).FirstOrDefault();

            }
        }

        /// <summary>
        /// Each jid is passed through NormalizeJid before matching; the list is neither filtered
        /// for empty values nor deduplicated.
        /// </summary>
        public IEnumerable<ChatMember> Get(string groupUid, List<string> jids)
        {
            var _keysTable = jids
                 .Select(x => new { Id = x.NormalizeJid() })
                 .ToDataTable()
                 .AsTableValuedParameter("[dbo].[ListOfStrings]");

            var scr = SelectQuery+ @"
						WHERE cm.[GroupUid]=@groupUid and cm.[Jid] in(SELECT [Id] FROM @TableIds) ";
            using (var conn = GetConnection())
            {
                return conn.Query<ChatMember>(scr, new { GroupUid = groupUid, TableIds = _keysTable });

            }
        }

        /// <summary>
        /// Wraps the jid in a one-item list, so it is normalized the same way, and returns the
        /// first match or null.
        /// </summary>
        public ChatMember Get(string groupUid, string jid)
        {
            return Get(groupUid, new List<string> { jid }).FirstOrDefault();
        }


        /// <summary>
        /// Removes the membership of one user, matched by user id, from one group.
        /// </summary>
        public void DeleteMember(string groupUid, long userId)
        {
            var scr = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and UserId=@userId";
            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = groupUid, userId = userId });
            }
        }

        /// <summary>
        /// Removes several members of a group in one statement; null or empty jids are dropped and
        /// the rest are matched as given.
        /// </summary>
        public void DeleteMember(string groupUid, IEnumerable<string> membersJid)
        {
            var _keysTable = membersJid
                 .Where(x => !string.IsNullOrEmpty(x))
                 .Select(x => new { Id = x })
                 .ToDataTable()
                 .AsTableValuedParameter("[dbo].[ListOfStrings]");

            var scr = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and [Jid] IN (SELECT Id FROM @keysTable) ";
            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = groupUid, keysTable = _keysTable });
            }
        }

        /// <summary>
        /// Removes every member row of the group.
        /// </summary>
        public void Delete(string groupUid)
        {
            var scr = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid";
            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = groupUid});
            }
        }

        /// <summary>
        /// Deletes a single member after normalizing the jid, matching the normalization used by
        /// the list lookup.
        /// </summary>
        public void DeleteMember(string groupUid, string jid)
        {
            var scr = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and [Jid]=@jid";
            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = groupUid, jid = jid.NormalizeJid() });
            }
        }

        /// <summary>
        /// Lists all group memberships of one jid across groups; the jid is matched as given.
        /// </summary>
        public IEnumerable<ChatMember> GetByJid(string userJid)
        {
            var scr = SelectQuery + @"
						WHERE cm.[Jid]=@userJid";
            using (var conn = GetConnection())
            {
                return conn.Query<ChatMember>(scr, new { userJid = userJid });
            }
        }

        /// <summary>
        /// Lists all group memberships of one user id across groups.
        /// </summary>
        public IEnumerable<ChatMember> GetById(long userId)
        {
            var scr = SelectQuery + @"
						WHERE cm.[UserId]=@userId";
            using (var conn = GetConnection())
            {
                return conn.Query<ChatMember>(scr, new { userId = userId });
            }
        }


        /// <summary>
        /// Sets or clears the admin flag for many members. Items are grouped by (GroupUid,
        /// IsAdmin), and each group becomes one UPDATE over its jids. For example, (g1, true, a),
        /// (g1, true, b) and (g1, false, c) give two statements: a and b become admins, and c is
        /// cleared.
        /// </summary>
        public void UpdateRole(List<ChatMemberRole> items)
        {
            var result = items
                .GroupBy(x => new { x.GroupUid, x.IsAdmin })
                .Select(x => new { attr = x.Key, jids = x.Select(c => c.MembersJid) });



            var scr = @"UPDATE cm SET [isAdmin]=@isAdmin
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE  [GroupUid] = @groupUid AND cm.[Jid] IN (SELECT Id FROM @keysTable )";

            foreach (var item in result)
            {
                // Null or empty jids within a group are dropped before they are sent as the table
                // parameter.
                var _keysTable = item.jids
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => new { Id = x })
                .ToDataTable()
                .AsTableValuedParameter("[dbo].[ListOfStrings]");

                // A new connection is opened for each (GroupUid, IsAdmin) group.
                using (var conn = GetConnection())
                {
                    conn.Query(scr, new { keysTable = _keysTable, groupUid = item.attr.GroupUid, isAdmin = item.attr.IsAdmin });
                }
            }
        }

        /// <summary>
        /// Only the member's GroupUid and Jid are used to find the row; the enum is stored as its
        /// integer value.
        /// </summary>
        public void UpdateState(ChatMember member, ChatMemberStates state)
        {
            var scr = @"UPDATE cm SET [State]=@State
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE  [GroupUid] = @GroupUid AND cm.[Jid] =@Jid ";
            using (var conn = GetConnection())
            {
                conn.Execute(scr, new { GroupUid = member.GroupUid, Jid = member.Jid, State = (int)state });
            }
        }

        /// <summary>
        /// Partial update of the two permission flags for one member.
        /// </summary>
        public void UpdateProfile(ChatMemberUpdateProfile request)
        {
            // ISNULL keeps the stored value when a parameter arrives as NULL; for example,
            // CanSendMessages false with CanSendNotification null changes only CanSendMessages.
            var scr = @"UPDATE cm SET [CanSendMessages]= ISNULL(@CanSendMessages,[CanSendMessages]),
                                        [CanSendNotification]= ISNULL(@CanSendNotification, [CanSendNotification])
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE [GroupUid] = @GroupUid AND cm.[Jid] = @Jid";

            using (var conn = GetConnection())
            {
                conn.Query<ChatMember>(scr, new { CanSendMessages = request.CanSendMessages, CanSendNotification = request.CanSendNotification, Jid= request.UserJid, GroupUid=request.GroupUid });
            }
        }
    }
}
