/*
 * Serves chat room and member operations by combining the room, member and user repositories, and
 * talks to the database directly for activity dates, device checks and geolocation. Most public
 * room methods first validate their arguments and then call CheckRoomAccess, which throws unless
 * the acting user is a member, before reading or saving through the member repository. Banning
 * instead requires the acting user to own the room. Parallel loops merge one bulk member query
 * with the room list, keyed by GroupUid. The static date helpers convert between local and UTC
 * kinds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Common.Validation;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ChatRepository : RepositoryBase, IChatRepository
    {

        private long SystemVersion;
        private readonly IContactRepository _contactsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberRepository _chatMemberRepository;
        public ChatRepository(IConnectionProvider connectionProvider, IContactRepository contactsRepository, IUserRepository userRepository, IChatRoomRepository chatRoomRepository, IChatMemberRepository chatMemberRepository) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            _contactsRepository = contactsRepository;
            _userRepository = userRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberRepository = chatMemberRepository;
        }


        /// <summary>
        /// Returns silently when the acting user has no member row, after the membership check has
        /// already passed.
        /// </summary>
        public void SetPushEnabled(bool isEnabled, string roomUid, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomUid, "RoomName");
            CheckRoomAccess(roomUid, userId);

            var member = _chatMemberRepository.Get(roomUid, userId);
            if (member == null)
            {
                return;
            }

            member.CanSendNotification = isEnabled;
            _chatMemberRepository.Save(new List<ChatMember>() { member });
        }

        public bool IsPushEnabled(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);
            var member = _chatMemberRepository.Get(roomName, userId);
            return member != null ? member.CanSendNotification : false;
        }

        /// <summary>
        /// Makes two lookups, the room for owner Jid and id, and its member list for the Jids.
        /// GetRoom below returns the same shape with an empty member list and skips the member
        /// query.
        /// </summary>
        public ChatRoomMembers GetRoomMembers(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);
            var gr = _chatRoomRepository.Get(roomName);
            var memb = _chatMemberRepository.Get(roomName);
            return new ChatRoomMembers { MembersJid = memb.Data.Select(x => x.Jid).ToList(), RoomName = roomName, OwnerJid = gr.OwnerJid, RoomId = gr.Id };
        }
        public ChatRoomMembers GetRoom(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);
            var gr = _chatRoomRepository.Get(roomName);
            return new ChatRoomMembers { MembersJid = new List<string>(), RoomName = roomName, OwnerJid = gr.OwnerJid, RoomId = gr.Id };
        }
        /// <summary>
        /// Returns false when no room has this name, since a null OwnerId never equals a long, so a
        /// missing room also denies ownership.
        /// </summary>
        private bool CheckIsOwnerRoomAccess(string roomName, long userId)
        {
            var gr = _chatRoomRepository.Get(roomName);
            return gr?.OwnerId == userId;
        }
        private void CheckRoomAccess(string roomName, long userId)
        {
            if (!_chatRoomRepository.IsMember(roomName, userId))
            {
                throw new AccessDeniedException($"User {userId} not a member group {roomName}");
            }
        }

        /// <summary>
        /// The room lookup filters on the owner's Jid, so the result covers only rooms this Jid
        /// owns, with one entry per member of each.
        /// </summary>
        public List<ChatRoomMember> GetEoChatGroups(string jid)
        {
            if (string.IsNullOrEmpty(jid))
            {
                throw new InvalidDataException("Jid and login is null or empty!!!");
            }

            var rooms = _chatRoomRepository.GetByUserJid(jid);
            return GetChatRoomMembers(rooms);
        }

        /// <summary>
        /// Loads the members of all rooms in one query and groups them by GroupUid. Groups run in
        /// parallel, so the lock keeps List.Add from corrupting the shared list, and the result
        /// order can change between calls. Members whose GroupUid matches no room are skipped.
        /// </summary>
        private List<ChatRoomMember> GetChatRoomMembers(List<ChatRoomInfo> rooms)
        {
            List<ChatRoomMember> result = new List<ChatRoomMember>();
            var members = _chatMemberRepository.Get(rooms.Select(x => x.GroupUid)).Data.GroupBy(x => x.GroupUid);
            Parallel.ForEach(members, group =>
            {
                var groupInfo = rooms.FirstOrDefault(x => x.GroupUid == group.Key);
                if (groupInfo != null)
                {
                    foreach (var member in group)
                    {
                        lock (result)
                        {
                            result.Add(new ChatRoomMember()
                            {
                                Avatar = groupInfo.Photo,
                                RoomName = groupInfo.GroupUid,
                                BanUntil = member.UntilDate,
                                Jid = member.Jid,
                                IsPushEnabled = member.CanSendNotification,
                                UserLogin = member.Login,
                                Type = groupInfo.Type.ToString()
                            });
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Resolves the caller by normalized FromJid and checks membership in the room whose uid is
        /// the normalized ToJid.
        /// </summary>
        public bool CanCallToGroup(CanCallToRequest request)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.FromJid, nameof(request.FromJid));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.ToJid, nameof(request.ToJid));

            var user = _userRepository.GetByJids(new List<string>() { request.FromJid.NormalizeJid() }).FirstOrDefault();
            return _chatMemberRepository.IsMember(request.ToJid.NormalizeJid(), user.Id);
        }

        public bool CanCallToUser(CanCallToRequest request)
        {
            return false;
        }

        /// <summary>
        /// Repeats the access check through GetRoomMembers and skips Jids already in the room.
        /// Every new Jid must resolve to a user; the first unknown one throws before Save, so
        /// either all new members are saved or none are.
        /// </summary>
        public void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, nameof(roomMember.RoomName));
            CheckRoomAccess(roomMember.RoomName, userId);
            var chatMembers = GetRoomMembers(roomMember.RoomName, userId);
            var added = new List<ChatMember>();
            foreach (var item in roomMember.MembersJid.Where(j => !chatMembers.MembersJid.Contains(j)))
            {
                var user = _userRepository.GetByJids(new List<string>() { item.NormalizeJid() }).FirstOrDefault();
                if (user == null)
                {
                    throw new InvalidOperationException("user not found");
                }
                var chatMember = new ChatMember()
                {
                    GroupUid = roomMember.RoomName,
                    Jid = item.NormalizeJid(),
                    UserId = user.Id,
                    Login = user.Login,
                    Name = user.Name,
                    IsEnabled = true,
                    IsAdmin = (user.Jid == chatMembers.OwnerJid.NormalizeJid())
                };
                added.Add(chatMember);
            }
            _chatMemberRepository.Save(added);
        }

        public void AddEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, nameof(roomMember.RoomName));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, nameof(roomMember.Jid));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Avatar, nameof(roomMember.Avatar));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Description, nameof(roomMember.Description));

            // A missing login falls back to the normalized Jid, and this change is visible to the
            // caller's object.
            if (string.IsNullOrEmpty(roomMember.UserLogin))
            {
                roomMember.UserLogin = roomMember.Jid.NormalizeJid();
            }

            CheckRoomAccess(roomMember.RoomName, userId);
            var chatMembers = GetRoomMembers(roomMember.RoomName, userId);

            // Adding a Jid that is already a member is a silent no-op.
            if (chatMembers.MembersJid.Contains(roomMember.Jid))
            {
                return;
            }
            var group = _chatRoomRepository.Get(roomMember.RoomName);
            var user = _userRepository.GetByJids(new List<string>() { roomMember.Jid.NormalizeJid() }).FirstOrDefault();
            if (user == null)
            {
                throw new InvalidOperationException("user not found");
            }
            var chatMember = UserHelpers.MapChatMember(user, roomMember, group.OwnerId);

            _chatMemberRepository.Save(new List<ChatMember>() { chatMember });
        }

        /// <summary>
        /// Only membership is required, not ownership. Each Jid is deleted in its own call, so a
        /// failure partway leaves earlier deletions in place.
        /// </summary>
        public void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userid)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, nameof(roomMember.RoomName));
            CheckRoomAccess(roomMember.RoomName, userid);

            foreach (var jid in roomMember.MembersJid)
                _chatMemberRepository.DeleteMember(roomMember.RoomName, jid);
        }

        public void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, nameof(roomMember.RoomName));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, nameof(roomMember.Jid));
            CheckRoomAccess(roomMember.RoomName, userId);

            _chatMemberRepository.DeleteMember(roomMember.RoomName, roomMember.Jid);
        }

        /// <summary>
        /// Banning needs ownership, not just membership, and BanUntil must be set. A Jid with no
        /// member row is ignored; otherwise only UntilDate changes and the row is saved again.
        /// </summary>
        public void BanEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, nameof(roomMember.RoomName));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, nameof(roomMember.Jid));
            ArgumentValidation.ThrowIfNull(roomMember.BanUntil, nameof(roomMember.BanUntil));

            if (!CheckIsOwnerRoomAccess(roomMember.RoomName, userId))
            {
                throw new AccessDeniedException($"User {userId} not a owner group {roomMember.RoomName}");
            }

            var memb = _chatMemberRepository.Get(roomMember.RoomName, roomMember.Jid);
            if (memb == null)
            {
                return;
            }
            memb.UntilDate = roomMember.BanUntil;

            _chatMemberRepository.Save(new List<ChatMember>() { memb });

        }

        /// <summary>
        /// Reads the newest log row for the user. LIMIT 1 keeps SingleOrDefault from seeing more
        /// than one row, and no rows gives null.
        /// </summary>
        public DateTime? GetLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");

            var queryString = "Select  \"LastActiveDate\" from public.\"AppDateLog\"  where \"UserId\" = :userId order by \"LastActiveDate\" desc LIMIT(1)";
            using IDbConnection connection = GetConnection();
            {
                return connection.Query<DateTime?>(queryString, new { userId }, commandType: CommandType.Text).SingleOrDefault();
            }
        }

        /// <summary>
        /// Each call appends a new row with the application's UTC time to the millisecond rather
        /// than updating an existing one, so the log grows until DeleteLastActiveDate prunes it.
        /// </summary>
        public void InsertLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");
            string s = $"Insert into public.\"AppDateLog\" (\"UserId\",\"LastActiveDate\") values ({userId}, '{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")}')";

            using IDbConnection connection = GetConnection();
            {
                _ = connection.Execute(s.ToString(), new { userId }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Deletes rows older than the cutoff measured from now in UTC. For example, days 30
        /// removes every row dated more than 30 days before the call; zero or negative days are
        /// rejected.
        /// </summary>
        public void DeleteLastActiveDate(int days)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(days, nameof(days));
            string queryString = "delete from public.\"AppDateLog\" where \"LastActiveDate\" < '" + DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
            using IDbConnection connection = GetConnection();
            {
                _ = connection.Execute(queryString, new { days }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Returns true when the login's user has at least one device row with Enabled true, and
        /// false otherwise.
        /// </summary>
        public bool HasApplication(string login)
        {
            ArgumentValidation.ThrowIfNullOrEmpty(login, nameof(login));
            using IDbConnection connection = GetConnection();
            {
                string s = "SELECT CAST(  CASE WHEN EXISTS(SELECT * FROM public.\"ChatDevices\" AS d   INNER JOIN public.\"Users\" u  on u.\"Id\" = d.\"UserId\" where u.\"Login\" = :login and d.\"Enabled\" = true) THEN 1  ELSE 0  END  AS BIT)";
                return connection.Query<bool>(s, new { login }, commandType: CommandType.Text).SingleOrDefault();
            }
        }
        public void AddGeolocation(ChatUserGeolocation location)
        {
            ArgumentValidation.ThrowIfNull(location, nameof(location));
            // Coordinates use invariant culture with six decimals, so the separator is a dot
            // whatever the server culture; 55.7558 becomes 55.755800. The address is bound as a
            // parameter and the timestamp comes from the database clock in UTC.
            string s = "INSERT INTO public.\"ChatGeolocation\" (\"ContactId\", \"Latitide\", \"Longitude\", \"Address\", \"Timestamp\", \"LocationNotAllowed\") " +
                $"VALUES ({location.ContactId}, {location.Latitide.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)}, " +
                location.Longitude.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + ", " + $"@Address, timezone('utc', now()), {(location.LocationNotAllowed ? "true" : "false")})";

            using IDbConnection connection = GetConnection();
            {
                _ = connection.Execute(s, new { location.Address }, commandType: CommandType.Text);
            }
        }
        /// <summary>
        /// Returns at most one row per listed contact: the one with the highest Id, which is taken
        /// as the latest entry for that contact.
        /// </summary>
        public List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds)
        {
            ArgumentValidation.ThrowIfNull(contactsIds, nameof(contactsIds));
            string p = " SELECT \"Id\", \"ContactId\", \"Latitide\", \"Longitude\", \"Address\", \"LocationNotAllowed\"";
            p += " FROM public.\"ChatGeolocation\" c";
            p = p + " where \"ContactId\" in (" + string.Join(",", contactsIds) + ") ";
            p += " and \"Id\" = (select max(c2.\"Id\") FROM public.\"ChatGeolocation\" c2 where c2.\"ContactId\" =c.\"ContactId\")";
            using IDbConnection connection = GetConnection();
            {
                return connection.Query<ChatUserGeolocation>(p, new { }, commandType: CommandType.Text).ToList();
            }

        }
        /// <summary>
        /// Returns null when the room lookup yields no data. Members of all the user's rooms are
        /// filtered by casting their Type to UserType and keeping the listed types.
        /// </summary>
        public List<ChatMemberInfo> GetChatMembersInfo(long actionUserId, List<UserType> memberUserTypes)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(actionUserId, nameof(actionUserId));
            var groups = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest() { UserId = actionUserId })?.Data;
            if (groups == null)
            {
                return null;
            }
            var allMembers = _chatMemberRepository.Get(groups.Select(x => x.GroupUid)).Data.Where(x => memberUserTypes.Contains((UserType)x.Type)).Select(x => new ChatMemberInfo()
            {
                Member = x
            });

            return allMembers.ToList();
        }

        /// <summary>
        /// A null groupType applies no type filter to the room lookup. Members are attached in
        /// place to the matching room objects; each parallel iteration writes to a different room
        /// because group keys are distinct, and rooms without members keep whatever Members value
        /// they already had.
        /// </summary>
        public ChatRoomData GetChatMembers(long userId, List<string> groupType = null)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "actionUserId");
            var rooms = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest() { UserId = userId, GroupType = groupType }).Data;
            var result = new ChatRoomData();
            result.Rooms = rooms;
            var members = _chatMemberRepository.Get(rooms.Select(x => x.GroupUid)).Data.GroupBy(x => x.GroupUid);
            Parallel.ForEach(members, itm =>
            {
                var groupInfo = rooms.FirstOrDefault(x => x.GroupUid == itm.Key);
                if (groupInfo != null)
                {
                    groupInfo.Members = itm.ToList();
                }
            });
            return result;
        }

        /// <summary>
        /// Treats an unspecified kind as UTC and converts it to local time; for example, 10:00
        /// unspecified on a UTC+3 server becomes 13:00 local. Values already marked Local or Utc
        /// are returned unchanged.
        /// </summary>
        protected static DateTime SpecifyDateTime(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Unspecified ?
            DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime() : dateTime;
        }

        /// <summary>
        /// Null passes through; other values go through the non-nullable overload.
        /// </summary>
        protected static DateTime? SpecifyDateTime(DateTime? dateTime)
        {
            return dateTime != null ? SpecifyDateTime((DateTime)dateTime) : null;
        }
        /// <summary>
        /// The reverse direction: an unspecified kind is taken as local time before conversion, so
        /// 13:00 on a UTC+3 server becomes 10:00 UTC. Values that are already Utc stay the same.
        /// </summary>
        protected static DateTime ToUniversalTime(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Unspecified ?
            DateTime.SpecifyKind(dateTime, DateTimeKind.Local).ToUniversalTime() : dateTime.ToUniversalTime();
        }

        /// <summary>
        /// Null passes through unchanged.
        /// </summary>
        protected static DateTime? ToUniversalTime(DateTime? dateTime)
        {
            return dateTime != null ? ToUniversalTime((DateTime)dateTime) : null;
        }


    }
}
