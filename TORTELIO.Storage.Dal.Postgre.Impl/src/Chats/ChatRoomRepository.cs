/*
 * Stores and reads chat rooms in the PostgreSQL "Chats" table with Dapper, joining each room to
 * its owner's user and contact rows so results carry the owner's Jid. Saving a room may first
 * assign it a fresh invite link: a short Guid is drawn repeatedly until no room has it, under a
 * per-instance lock. The shared SelectQuery gives the column list and joins for most reads, and
 * each read appends its own WHERE clause. Member rows go to the injected member repository, which
 * is called after a room is saved or deleted and for membership checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class ChatRoomRepository : RepositoryBase, IChatRoomRepository
    {
        /// <summary>
        /// Member persistence is delegated here: Save passes on the room's Members, Delete removes
        /// a deleted room's members, and IsMember forwards to it.
        /// </summary>
        private readonly IChatMemberRepository _chatMemberRepository;

        /// <summary>
        /// Column list and FROM clause without the leading SELECT, so callers prepend "SELECT " and
        /// append a WHERE. The inner joins drop any room whose OwnerId has no user row, or whose
        /// user has no contact row. OwnerJid is read from the Contacts table.
        /// </summary>
        private const string SelectQuery = "cm.\"Id\" " +
                                               ",cm.\"GroupUid\"  " +
                                               ",cm.\"Type\"  " +
                                               ",cm.\"Title\" " +
                                               ",cm.\"Description\"  " +
                                               ",cm.\"Photo\"" +
                                               ",cm.\"InviteLink\"  " +
                                               ",cm.\"PinnedMessage\"  " +
                                               ",cm.\"OwnerId\" " +
                                               ",cm.\"Created\" " +
                                               ",cm.\"Password\"" +
                                               ",cm.\"LastActivityDate\" " +
                                               ",c.\"Jid\" as OwnerJid " +
                                               ",cm.\"Json\" " +
                                               ",cm.\"ChatSetting\" " +
                                               "FROM public.\"Chats\" AS cm " +
                                               "   INNER JOIN public.\"Users\" AS cu " +
                                               "  ON cu.\"Id\"=cm.\"OwnerId\" " +
                                               "INNER JOIN public.\"Contacts\" AS c " +
                                               "  ON c.\"Id\"=cu.\"ContactId\"";

        /// <summary>
        /// Lock object for link generation and link-assigning saves; as an instance field it only
        /// serializes callers that share this repository instance.
        /// </summary>
        private readonly object _obj = new object();
        private readonly List<string> _callTypes = new List<string>()
        {
            ChatRoomInfoTypesEnum.Call.ToString(),
            ChatRoomInfoTypesEnum.GroupCall.ToString(),
            ChatRoomInfoTypesEnum.VideoCall.ToString(),
            ChatRoomInfoTypesEnum.VideoGroupCall.ToString()
        };


        /// <summary>
        /// The base class is given a fixed connection-name constant, so every GetConnection call
        /// here opens a connection from that one setting.
        /// </summary>
        public ChatRoomRepository(IConnectionProvider connectionProvider,
                                  IChatMemberRepository chatMemberRepository)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            _chatMemberRepository = chatMemberRepository;
        }

        public void Save(ChatRoomInfo item)
        {
            // Only rooms without an invite link take the lock; rooms that already have a link are
            // saved without it.
            if (string.IsNullOrEmpty(item.InviteLink))
            {
                lock (_obj)
                {
                    // The link is set on the caller's object before saving, so the caller sees the
                    // assigned link afterwards.
                    item.InviteLink = NewShortGuid();
                    SaveInternal(item);
                }
            }
            else
            {
                SaveInternal(item);
            }
        }

        /// <summary>
        /// Replaces the invite link of the room with this GroupUid and returns the new link. If no
        /// row has that GroupUid, the update changes nothing and the link is still returned.
        /// </summary>
        public string GenerateLink(string groupUid)
        {
            // Holding the lock keeps the uniqueness check in NewShortGuid and this update from
            // interleaving with another link generation on the same instance.
            lock (_obj)
            {
                var link = NewShortGuid();
                UpdateLinkInternal(groupUid, link);
                return link;
            }
        }

        private void UpdateLinkInternal(string groupUid, string inviteLink)
        {
            using (var con = GetConnection())
            {
                const string sql = @"UPDATE  public.""Chats"" " +
                                   @" SET ""InviteLink"" =:InviteLink " +
                                   " WHERE \"GroupUid\" = :GroupUid";
                con.Execute(sql, param: new { GroupUid = groupUid, InviteLink = inviteLink }, commandType: CommandType.Text);
            }
        }

        public ChatRoomInfo GetByLink(string inviteLink)
        {
            // A null or empty link returns null without a query, so an empty link never matches a
            // room.
            if (string.IsNullOrEmpty(inviteLink))
            {
                return null;
            }
            using (var con = GetConnection())
            {
                // The comparison is case-sensitive, so links that differ only in letter case stay
                // different rooms.
                var sql = "SELECT " + SelectQuery +
                          " WHERE cm.\"InviteLink\" = :InviteLink LIMIT(1) ";
                return con.QueryFirstOrDefault<ChatRoomInfo>(sql, new { InviteLink = inviteLink });
            }
        }

        /// <summary>
        /// Keeps drawing short Guids until one is non-empty and GetByLink finds no room with it.
        /// Each attempt costs one database query, and the result is unique only against rows
        /// present at the time of the check.
        /// </summary>
        private string NewShortGuid()
        {
            string res;
            do
            {
                res = Guid.NewGuid().ToShortGuid();
            } while (string.IsNullOrEmpty(res) || GetByLink(res) != null);

            return res;
        }

        /// <summary>
        /// Inserts when Id is 0 or less and updates by Id otherwise, then saves the room's members
        /// if there are any.
        /// </summary>
        private void SaveInternal(ChatRoomInfo item)
        {
            // The insert's SELECT ... WHERE NOT EXISTS writes nothing if a room with the same
            // GroupUid already exists, so a duplicate insert silently leaves the existing row
            // unchanged.
            var sql =
               "INSERT INTO public.\"Chats\"" +
               " (\"GroupUid\"" +
               " ,\"Type\"" +
               " ,\"Title\"" +
               " ,\"Description\"" +
               " ,\"Photo\"" +
               " ,\"InviteLink\"" +
               "          " +
               " ,\"PinnedMessage\"" +
               " ,\"OwnerId\"   " +
               "  ,\"Password\"" +
               " ,\"Json\"" +
               " ,\"ChatSetting\") " +
               " SELECT " +
               " :GroupUid" +
               " ,:Type" +
               ",:Title" +
               ",:Description" +
               ",:Photo" +
               ",:InviteLink" +
               ",:PinnedMessage" +
               ",:OwnerId" +
               " ,:Password" +
               ",:Json" +
               ",:ChatSetting" +
               " WHERE Not EXISTS(SELECT \"Id\" FROM public.\"Chats\" c  where c.\"GroupUid\"=:GroupUid)";

            // The update sets neither GroupUid nor OwnerId, so those columns keep their stored
            // values on an existing room.
            if (item.Id > 0)
            {
                sql = @"UPDATE public.""Chats"" SET ""Type""=:Type,""Title""=:Title,""Description""=:Description,""Photo""=:Photo,""InviteLink""=:InviteLink,""PinnedMessage""=:PinnedMessage,""Password""=:Password,""Json""=:Json,""ChatSetting""=:ChatSetting" +
                      " WHERE \"Id\"=:Id";
            }

            using (var con = GetConnection())
            {
                con.Execute(sql, new
                {
                    GroupUid = item.GroupUid,
                    Type = item.Type.ToString(),
                    Id = item.Id,
                    Description = item.Description,
                    Title = item.Title,
                    IsEnabled = item.IsEnabled,
                    @OwnerId = item.OwnerId,
                    @Password = item.Password,
                    @Photo = item.Photo,
                    @PinnedMessage = item.PinnedMessage,
                    @InviteLink = item.InviteLink,
                    Json = item.Json,
                    @ChatSetting = item.ChatSetting
                },
                    commandTimeout: 300,
                    commandType: CommandType.Text
                );

                // Members are saved after the room statement, through a separate repository and
                // not in one transaction with it. A room with an empty member list saves no
                // members.
                if (item.Members.FastAny())
                {
                    _chatMemberRepository.Save(item.Members);
                }
            }
        }

        /// <summary>
        /// Blank entries and duplicates are removed before the array is bound to ANY. For example,
        /// ["a", "", "a", null, "b"] becomes ["a", "b"]. An empty array matches no rows and yields
        /// an empty list.
        /// </summary>
        public List<ChatRoomInfo> Get(IEnumerable<string> groupUid)
        {
            var groupUids = groupUid.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
            var sql = "SELECT " + SelectQuery +
                " WHERE cm.\"GroupUid\" = ANY (:TableIds) ";
            using (var con = GetConnection())
            {
                return con.Query<ChatRoomInfo>(sql,
                    new
                    {
                        TableIds = groupUids
                    },
                    commandTimeout: 300,
                    commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Returns the first match or null. A null or empty uid is filtered out by the list
        /// overload, so it yields null.
        /// </summary>
        public ChatRoomInfo Get(string groupUid)
        {
            var selected = Get(new[] { groupUid });
            if (selected == null)
            {
                return null;
            }

            return selected.FirstOrDefault();
        }

        public ChatRoomInfo Get(long id)
        {
            var sql = "SELECT " + SelectQuery +
                " WHERE cm.\"Id\"=:id LIMIT 1";
            using (var con = GetConnection())
            {
                return con
                    .QueryFirstOrDefault<ChatRoomInfo>(sql,
                        new
                        {
                            id = id,
                        },
                        commandTimeout: 300,
                        commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Matches the Jid column of the Users table, so this returns only rooms owned by that
        /// user, not rooms the user has joined.
        /// </summary>
        public List<ChatRoomInfo> GetByUserJid(string jid)
        {
            var sql = "SELECT " + SelectQuery +
                " WHERE cu.\"Jid\"=:Jid";
            using (var con = GetConnection())
            {
                return con.Query<ChatRoomInfo>(sql,
                    new { Jid = jid },
                    commandTimeout: 300,
                    commandType: CommandType.Text)
                    .ToList();
            }
        }

        /// <summary>
        /// Like the single-Jid overload, this matches owners, not members, restricted to one room
        /// type. The local named groupUids holds the filtered, de-duplicated Jids. The query
        /// repeats the SelectQuery columns with the joins written from the Contacts side.
        /// </summary>
        public List<ChatRoomInfo> GetByUserJid(IEnumerable<string> jid, ChatRoomInfoTypesEnum type)
        {
            var groupUids = jid
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToArray();
            var sql = $"SELECT cm.\"Id\" ,cm.\"GroupUid\" ,cm.\"Type\" ,cm.\"Title\" ,cm.\"Description\" ,cm.\"Photo\" ,cm.\"InviteLink\"" +
                      $",cm.\"PinnedMessage\" ,cm.\"OwnerId\" ,cm.\"Created\" ,cm.\"Password\" ,cm.\"LastActivityDate\" ,c.\"Jid\" as OwnerJid" +
                      $",cm.\"Json\" ,cm.\"ChatSetting\"  FROM public.\"Contacts\" AS c" +
                      $"   INNER JOIN public.\"Users\" AS cu  " +
                      $" ON c.\"Id\"=cu.\"ContactId\" " +
                      $" INNER JOIN  public.\"Chats\" AS cm  " +
                      $" ON cu.\"Id\"=cm.\"OwnerId\" " +

                      $" WHERE cu.\"Jid\" = ANY (:TableIds) " +
                      $" AND cm.\"Type\" = :Type";

            using (var con = GetConnection())
            {
                return con.Query<ChatRoomInfo>(sql,
                    new
                    {
                        TableIds = groupUids,
                        Type = type.ToString()
                    },
                    commandTimeout: 300,
                    commandType: CommandType.Text).ToList();
            }
        }

        public EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request)
        {
            // Type filtering is added only when GroupType has entries. Otherwise no Type condition
            // is added and TableIds is bound as null or an empty array.
            var types = request.GroupType?.ToArray();
            var andType = request.GroupType.FastAny() ?
                $" AND cm.\"Type\" = ANY (:TableIds) " :
                string.Empty;
            using (var con = GetConnection())
            {
                // ExecPaging receives the column list separately and a template whose {0} it
                // fills. The rows are rooms whose GroupUid appears among the ChatMembers rows for
                // the user, newest first by Created. Inside the subquery, the alias cm refers to
                // ChatMembers and not to Chats.
                return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging,
                   @" cm.""Id"", cm.""GroupUid"", cm.""Type"" " +
                    @" , cm.""Title"" " +
                    @" , cm.""Description"", cm.""Photo"" " +
                    @" , cm.""InviteLink"" " +
                    @" , cm.""PinnedMessage"" " +
                    @" , cm.""OwnerId"" " +
                    @" , cm.""Created"", cm.""Password"" " +
                    @" , cm.""LastActivityDate"" " +
                    @" , c.""Jid"" as OwnerJid " +
                    @" , cm.""Json"" " +
                    @" , cm.""ChatSetting""",
                    " SELECT {0} " +
                    $" FROM public.\"Chats\" cm " +
                    $"  INNER JOIN public.\"Users\" cu " +
                    " ON cu.\"Id\"=cm.\"OwnerId\" " +
                    "INNER JOIN public.\"Contacts\" c " +
                    " ON c.\"Id\"=cu.\"ContactId\"" +
                    " WHERE cm.\"GroupUid\" in(SELECT DISTINCT cm.\"GroupUid\" " +
                    "            FROM public.\"ChatMembers\" cm " +
                    "  WHERE cm.\"UserId\"=@UserId) " +
                    andType +
                    " ORDER BY " +
                    " cm.\"Created\" DESC ",
                    con,
                    new
                    {
                        UserId = request.UserId,
                        TableIds = types
                    });
            }
        }

        /// <summary>
        /// Returns rows from the requesting user's own membership in call-type rooms where at least
        /// one of the given Jids is also a member, ordered by the requester's Joined time, newest
        /// first. Blank Jids are removed, but duplicates are kept.
        /// </summary>
        public EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest request)
        {
            var jids = request.Jids.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            using (var con = GetConnection())
            {
                // The column list omits the room Id and the owner Jid, so those properties keep
                // their default values on the returned items.
                return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging,
                    $"\"a\".\"GroupUid\"" +
                    $",b.\"Type\", b.\"Title\"" +
                    $",b.\"Description\"" +
                    $",b.\"Photo\", b.\"InviteLink\"" +
                    $", b.\"PinnedMessage\"" +
                    $", b.\"OwnerId\"" +
                    $", b.\"Created\", b.\"Password\"" +
                    $", b.\"LastActivityDate\"" +
                    $", b.\"ChatSetting\"",
                    "	SELECT {0} FROM public.\"ChatMembers\" a " +
                    $"INNER JOIN public.\"Chats\" b ON " +
                        $"a.\"GroupUid\" = b.\"GroupUid\" " +
                        $"WHERE a.\"Jid\" = @userJid" +
                        $" AND a.\"GroupUid\" IN (SELECT c.\"GroupUid\" FROM public.\"ChatMembers\"  c WHERE c.\"Jid\" = ANY (:tableIds))" +
                        " AND b.\"Type\" IN ('call', 'groupcall', 'videocall', 'videogroupcall') " +
                        " ORDER BY a.\"Joined\" DESC",
                    con, new
                    {
                        tableIds = jids,
                        userJid = request.UserJid
                    });
            }
        }

        /// <summary>
        /// Both the owner and the GroupUid must match, so a caller who is not the owner deletes
        /// nothing and no members are touched.
        /// </summary>
        public void Delete(string groupUid, long ownerId)
        {
            var sql =
                "DELETE " +
                " FROM public.\"Chats\" " +
                "WHERE \"OwnerId\"=:ownerId AND \"GroupUid\"=:groupUid";
            int deleted;
            using (var con = GetConnection())
            {
                deleted = con.Execute(sql,
                        new
                        {
                            ownerId = ownerId,
                            groupUid = groupUid
                        },
                        commandTimeout: 300,
                        commandType: CommandType.Text);
            }
            // Members are deleted only when the room row was deleted, outside any transaction with
            // the room delete.
            if (deleted > 0)
                _chatMemberRepository.Delete(groupUid);
        }

        public bool IsMember(string groupUid, long userId)
        {
            return _chatMemberRepository.IsMember(groupUid, userId);
        }

        /// <summary>
        /// Stamps every listed room with the current UTC time from the database server. Duplicates
        /// are removed before binding; empty strings are not filtered, and uids with no room are
        /// ignored.
        /// </summary>
        public void UpdateLastActivity(List<string> groupUids)
        {
            var groupUidTable = groupUids.Distinct().ToArray();


            var sql = "UPDATE public.\"Chats\" SET \"LastActivityDate\" =timezone('utc', now()) WHERE \"GroupUid\" = ANY (:table)";
            using (var con = GetConnection())
            {
                con.Execute(sql, new { table = groupUidTable }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }
    }
}
