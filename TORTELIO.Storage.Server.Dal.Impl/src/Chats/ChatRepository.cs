/*
 * Serves chat rooms and their members, push-notification settings, user activity dates, device
 * checks and geolocation records. Room and member operations validate their input and then use
 * CheckRoomAccess, so the acting user must belong to the room before the room and member
 * repositories are read or written. Banning instead requires the acting user to own the room.
 * Activity-date, device and geolocation operations run SQL text through Dapper on connections
 * opened with the base class's GetConnection. Member lists for many rooms are fetched in one call
 * and then spread over rooms inside Parallel.ForEach. The SpecifyDateTime and ToUniversalTime
 * helpers convert between unspecified, local and UTC DateTime kinds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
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
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
    /// <summary>
    /// Implements IChatRepository using the storage-server connection passed to the base class and
    /// four injected repositories.
    /// </summary>
    public class ChatRepository : RepositoryBase, IChatRepository
    {
        private readonly IContactRepository _contactsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberRepository _chatMemberRepository;
        private long SystemVersion;

        /// <summary>
        /// The connection constant goes to the base class, and the SQL methods below open
        /// connections from it through GetConnection. The four repositories are stored exactly as
        /// given.
        /// </summary>
        public ChatRepository(IContactRepository contactsRepository, IUserRepository userRepository,
            IChatRoomRepository chatRoomRepository, IChatMemberRepository chatMemberRepository)
            : base(ConstsRepositories.R7StorageServerConnection)
        {
            _contactsRepository = contactsRepository;
            _userRepository = userRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberRepository = chatMemberRepository;
        }

        /// <summary>
        /// Updates only CanSendNotification on the user's member record and saves that single
        /// record. If the member repository returns no record, the call returns without saving or
        /// throwing.
        /// </summary>
        public void SetPushEnabled(bool isEnabled, string roomUid, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomUid, "RoomName");

            CheckRoomAccess(roomUid, userId);

            var member = _chatMemberRepository.Get(roomUid, userId);
            if (member == null)
                return;

            member.CanSendNotification = isEnabled;
            _chatMemberRepository.Save(new List<ChatMember>{member});
        }

        /// <summary>
        /// Returns false both when the member record is missing and when CanSendNotification is
        /// false, so a caller cannot tell these two cases apart.
        /// </summary>
        public bool IsPushEnabled(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");

            CheckRoomAccess(roomName, userId);

            var member = _chatMemberRepository.Get(roomName, userId);
            return member?.CanSendNotification ?? false;
        }

        /// <summary>
        /// Combines the room row, which supplies the owner jid and the room id, with the Jid of
        /// every member row. All other member fields are dropped.
        /// </summary>
        public ChatRoomMembers GetRoomMembers(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");

            CheckRoomAccess(roomName, userId);

            var room = _chatRoomRepository.Get(roomName);

            var members = _chatMemberRepository.Get(roomName);
            return new ChatRoomMembers
            {
                MembersJid = members.Data.Select(x => x.Jid).ToList(),
                RoomName = roomName,
                OwnerJid = room.OwnerJid,
                RoomId = room.Id
            };
        }

        /// <summary>
        /// Runs the same access check and room lookup as GetRoomMembers but skips the member query.
        /// MembersJid is always an empty list here.
        /// </summary>
        public ChatRoomMembers GetRoom(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");

            CheckRoomAccess(roomName, userId);

            var room = _chatRoomRepository.Get(roomName);
            return new ChatRoomMembers
            {
                MembersJid = new List<string>(),
                RoomName = roomName,
                OwnerJid = room.OwnerJid,
                RoomId = room.Id
            };
        }

		/// <summary>
		/// Compares the room's OwnerId with userId. A missing room makes the left side null, which
		/// never equals userId, so the result is false instead of an exception.
		/// </summary>
		bool CheckIsOwnerRoomAccess(string roomName, long userId)
		{
			return _chatRoomRepository.Get(roomName)?.OwnerId == userId;
		}

		/// <summary>
		/// Guard used by the push, member-list, add and delete methods. Non-members get an
		/// AccessDeniedException whose message names the user and the room.
		/// </summary>
		void CheckRoomAccess(string roomName, long userId) 
		{
			if (!_chatRoomRepository.IsMember(roomName, userId))
				throw new AccessDeniedException(string.Format("User {0} not a member group {1}", userId, roomName));
		}

		/// <summary>
		/// Unlike most room methods, this one makes no membership check. It lists the rooms
		/// returned for the jid and flattens them into one item per member of each room.
		/// </summary>
		public List<ChatRoomMember> GetEoChatGroups(string jid)
        {
            if (string.IsNullOrEmpty(jid))
                throw new InvalidDataException("Jid and login is null or empty!!!");

            var rooms = _chatRoomRepository.GetByUserJid(jid);
            return GetChatRoomMembers(rooms);
        }

        /// <summary>
        /// Loads the members of all given rooms in one call and groups them by GroupUid. Each
        /// group, processed in parallel, copies the room photo, uid and type plus the member's
        /// fields into a result item. Groups with no matching room are skipped. For example, rooms
        /// A and B with 2 and 3 members give 5 items. Their order can differ between calls because
        /// groups finish in any order.
        /// </summary>
        private List<ChatRoomMember> GetChatRoomMembers(List<ChatRoomInfo> rooms)
        {
            var resultRooms = new List<ChatRoomMember>();
            Parallel.ForEach(_chatMemberRepository.Get(rooms.Select(x => x.GroupUid)).Data.GroupBy(x => x.GroupUid), group =>
            {
                var chatRoom = rooms.FirstOrDefault(x => x.GroupUid == group.Key);
                if (chatRoom == null) return;

                foreach (var mem in group)
                {
                    var item = new ChatRoomMember
                    {
                        Avatar = chatRoom.Photo,
                        RoomName = chatRoom.GroupUid,
                        BanUntil = mem.UntilDate,
                        Jid = mem.Jid,
                        IsPushEnabled = mem.CanSendNotification,
                        UserLogin = mem.Login,
                        Type = chatRoom.Type.ToString()
                    };
                    // List.Add is not thread-safe, so the parallel iterations serialize their
                    // appends by locking on the result list itself.
                    lock (resultRooms)
                        resultRooms.Add(item);
                }
            });
            return resultRooms;
        }
        /// <summary>
        /// Resolves the caller from the normalized FromJid, then treats the normalized ToJid as a
        /// room uid and asks whether that user is a member. If no user matches FromJid, user is
        /// null and reading user.Id throws NullReferenceException.
        /// </summary>
        public bool CanCallToGroup(CanCallToRequest request)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.FromJid, nameof(request.FromJid));
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.ToJid, nameof(request.ToJid));
            var user = _userRepository.GetByJids(new List<string> { request.FromJid.NormalizeJid() }).FirstOrDefault();
            return _chatMemberRepository.IsMember(request.ToJid.NormalizeJid(), user.Id);
        }

        public bool CanCallToUser(CanCallToRequest request)
        {
            return false;
        }

        /// <summary>
        /// Adds only the jids not already in the room, using the member list from GetRoomMembers,
        /// which repeats the access check. Every user is resolved before anything is saved, so one
        /// unknown jid throws InvalidOperationException and nothing from the batch is written. A
        /// jid listed twice in the request passes the filter twice. A member gets IsAdmin when its
        /// user jid equals the normalized owner jid.
        /// </summary>
        public void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");

            CheckRoomAccess(roomMember.RoomName, userId);

            var actual = GetRoomMembers(roomMember.RoomName, userId);
            var models = new List<ChatMember>();
            foreach (var jid in roomMember.MembersJid.Where(j=> !actual.MembersJid.Contains(j)))
            {
                var user = _userRepository.GetByJids(new List<string> { jid.NormalizeJid() }).FirstOrDefault();
                if (user == null)
                    throw new InvalidOperationException("user not found");
                var model = new ChatMember
                {
                    GroupUid = roomMember.RoomName,
                    Jid = jid.NormalizeJid(),
                    UserId = user.Id,
                    Login = user.Login,
                    Name = user.Name,
                    IsEnabled = true,
                    IsAdmin = user.Jid == actual.OwnerJid.NormalizeJid()
                };
                models.Add(model);
            }
            // Saves each member through its own Save call, one single-element list at a time.
            foreach (var model in models)
            {
                _chatMemberRepository.Save(new List<ChatMember>() { model });
            } 
        }
        
        /// <summary>
        /// Requires Avatar and Description as well as the room and the jid. An empty UserLogin is
        /// filled with the normalized jid on the caller's own object before mapping.
        /// </summary>
        public void AddEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Avatar, "Avatar");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Description, "Description");

            if (string.IsNullOrEmpty(roomMember.UserLogin))
                roomMember.UserLogin = roomMember.Jid.NormalizeJid();

            CheckRoomAccess(roomMember.RoomName, userId);

            // A jid already in the room makes the call return without changes, so repeating the
            // same add has no further effect.
            var room = GetRoomMembers(roomMember.RoomName, userId);
            if (room.MembersJid.Contains(roomMember.Jid))
                return;

            // The room row supplies OwnerId, which MapChatMember receives together with the
            // resolved user and the request.
            var roomInfo = _chatRoomRepository.Get(roomMember.RoomName);
            var user = _userRepository.GetByJids(new List<string> { roomMember.Jid.NormalizeJid() }).FirstOrDefault();
            if (user == null)
                throw new InvalidOperationException("user not found");

            var model = UserHelpers.MapChatMember(user, roomMember, roomInfo.OwnerId);

            _chatMemberRepository.Save(new List<ChatMember>() { model });
        }

        /// <summary>
        /// Checks the acting user's membership once, before the loop. The listed jids are passed on
        /// as given, without normalization and without checking that they are members.
        /// </summary>
        public void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userid)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");

            CheckRoomAccess(roomMember.RoomName, userid);

            // Each listed jid is removed from the room. The room itself is kept.
            foreach (var jid in roomMember.MembersJid)
                _chatMemberRepository.DeleteMember(roomMember.RoomName, jid);
        }

        /// <summary>
        /// Any room member passes the access check, not only the owner, and can remove any jid from
        /// the room.
        /// </summary>
        public void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");

            CheckRoomAccess(roomMember.RoomName, userId);

            _chatMemberRepository.DeleteMember(roomMember.RoomName, roomMember.Jid);
        }

        /// <summary>
        /// Only the room owner may ban, and a missing room also fails the owner check. The member
        /// is looked up by jid, its UntilDate is set to BanUntil, and the record is saved. An
        /// unknown jid returns silently.
        /// </summary>
        public void BanEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
            ArgumentValidation.ThrowIfNull(roomMember.BanUntil, "BanUntil");

            if (!CheckIsOwnerRoomAccess(roomMember.RoomName, userId))
                throw new AccessDeniedException(string.Format("User {0} not a owner group {1}", userId, roomMember.RoomName));

            var member = _chatMemberRepository.Get(roomMember.RoomName, roomMember.Jid);
            if (member == null)
                return;

            member.UntilDate = roomMember.BanUntil;
            _chatMemberRepository.Save(new List<ChatMember>{member});
        }

        /// <summary>
        /// Reads the newest LastActiveDate logged for the user. With no rows, SingleOrDefault
        /// yields null. The NOLOCK hint lets the query read rows from uncommitted transactions.
        /// </summary>
        public DateTime? GetLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");
            const string sql = "Select top 1 [LastActiveDate] from [dbo].[AppDateLog] with(nolock) where [UserId] = @userId " +
                               "order by [LastActiveDate] desc";

            using var conn = GetConnection();
            return conn.Query<DateTime?>(sql, new { userId }, commandType: CommandType.Text).SingleOrDefault();
        }

        /// <summary>
        /// Appends a new log row stamped with the current UTC time written as text, with
        /// milliseconds after a colon. Each call adds a row, so GetLastActiveDate picks the newest
        /// one and DeleteLastActiveDate prunes old ones.
        /// </summary>
        public void InsertLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");
            var dateFormat = "yyyy-MM-dd HH:mm:ss:fff";
            var sql =
                $"Insert into [dbo].[AppDateLog] ([UserId],[LastActiveDate]) values ({userId}, '{DateTime.UtcNow.ToString(dateFormat)}')";

            using var conn = GetConnection();
            conn.Execute(sql.ToString(), new { userId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Removes entries older than the given number of days before the current UTC time. For
        /// example, days = 30 deletes every row dated more than 30 days back. Zero or negative days
        /// throw before any SQL runs.
        /// </summary>
        public void DeleteLastActiveDate(int days)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(days, nameof(days));
            var dateFormat = "yyyy-MM-dd HH:mm:ss:fff";
            var sql = "delete from [dbo].[AppDateLog] where [LastActiveDate] < '" +
                      DateTime.UtcNow.AddDays(-days).ToString(dateFormat) + "'";

            using var conn = GetConnection();
            conn.Execute(sql, new { days }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns true when the user with this login has at least one enabled ChatDevices row. An
        /// unknown login, or a user with only disabled devices, gives false.
        /// </summary>
        public bool HasApplication(string login)
        {
            ArgumentValidation.ThrowIfNullOrEmpty(login, nameof(login));
            const string sql = @"SELECT CAST( 
                CASE WHEN EXISTS(SELECT * FROM [ChatDevices] d with(nolock)
				INNER JOIN [Users] u with(nolock) on u.Id = d.UserId
				where u.Login = @login and d.Enabled = 1) THEN 1  ELSE 0  END  AS BIT)";

            using var conn = GetConnection();
            return conn.Query<bool>(sql, new { login }, commandType: CommandType.Text).SingleOrDefault();
        }

        /// <summary>
        /// Coordinates are written with six decimals using the invariant culture, so a decimal
        /// comma never appears in the SQL. Address is passed as a parameter, and the timestamp
        /// comes from the database's UTC clock.
        /// </summary>
        public void AddGeolocation(ChatUserGeolocation location)
        {
            ArgumentValidation.ThrowIfNull(location, nameof(location));

            var sql = "INSERT INTO [dbo].[ChatGeolocation] ([ContactId], [Latitide], [Longitude], [Address], " +
                      "[Timestamp], [LocationNotAllowed]) " +
                      $"VALUES ({location.ContactId}, {location.Latitide.ToString("0.000000", CultureInfo.InvariantCulture)}, " +
                      location.Longitude.ToString("0.000000", CultureInfo.InvariantCulture) + ", " +
                      $"@Address, GETUTCDATE(), {(location.LocationNotAllowed ? 1 : 0)})";

            using var conn = GetConnection();
            conn.Execute(sql, new { location.Address }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns only the newest row, the one with the highest Id, for each contact in the list.
        /// The ids are joined into the IN clause as plain numbers.
        /// </summary>
        public List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds)
        {
            ArgumentValidation.ThrowIfNull(contactsIds, nameof(contactsIds));
            var sql = " SELECT [Id], [ContactId], [Latitide], [Longitude], [Address], [LocationNotAllowed]";
            sql += " FROM [dbo].[ChatGeolocation] c(nolock)";
            sql += " where [ContactId] in (" + string.Join(",", contactsIds) + ") ";
            sql += " and Id = (select max(c2.id) FROM [dbo].[ChatGeolocation] c2(nolock) where c2.[ContactId] =c.ContactId)";

            using var conn = GetConnection();
            return conn.Query<ChatUserGeolocation>(sql, new {}, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Collects every member of every room the acting user belongs to, filtered to the given
        /// user types by casting Type. It returns null when the room lookup yields no Data. A
        /// member who shares two rooms with the acting user appears once for each room.
        /// </summary>
        public List<ChatMemberInfo> GetChatMembersInfo(long actionUserId, List<UserType> memberUserTypes)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(actionUserId, nameof(actionUserId));
            var actionMembers = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest{ UserId = actionUserId })?.Data;
            if (actionMembers == null)
                return null;

            var members = _chatMemberRepository.Get(actionMembers.Select(x => x.GroupUid)).Data.Where(x => memberUserTypes.Contains((UserType)x.Type));

            return members.Select(x => new ChatMemberInfo
            {
                Member = x
            }).ToList();
        }

        /// <summary>
        /// Fetches the user's rooms, optionally filtered by group type, and fills each room's
        /// Members in place from one bulk member query. Rooms with no member rows keep whatever
        /// Members they already held. Group keys are distinct, so parallel iterations assign
        /// different rooms unless two rooms share a GroupUid.
        /// </summary>
        public ChatRoomData GetChatMembers(long userId, List<string> groupType = null)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "actionUserId");
            var rooms = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest
            {
                UserId = userId,
                GroupType = groupType
            }).Data;
            var result = new ChatRoomData
            {
                Rooms = rooms
            };

            Parallel.ForEach(_chatMemberRepository.Get(rooms.Select(x => x.GroupUid)).Data.GroupBy(x => x.GroupUid), itm =>
            {
                var room = rooms.FirstOrDefault(x =>
                    x.GroupUid == itm.Key);
                if (room != null)
                {
                    room.Members = itm.ToList();
                }
            });
            return result;
        }

        /// <summary>
        /// Treats an Unspecified value as UTC and converts it to local time. Local and Utc values
        /// are returned unchanged.
        /// </summary>
        protected static DateTime SpecifyDateTime(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Unspecified)
                return dateTime;

            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// A null input stays null; a value goes through the non-nullable overload.
        /// </summary>
        protected static DateTime? SpecifyDateTime(DateTime? dateTime)
        {
            return dateTime.HasValue ? SpecifyDateTime(dateTime.Value) : null;
        }

        /// <summary>
        /// Converts to UTC, treating an Unspecified value as local time. For example, on a server
        /// at UTC+2, an Unspecified 10:00 becomes 08:00 UTC.
        /// </summary>
        protected static DateTime ToUniversalTime(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Unspecified)
                return dateTime.ToUniversalTime();

            return DateTime.SpecifyKind(dateTime, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// A null input stays null; a value goes through the non-nullable overload.
        /// </summary>
        protected static DateTime? ToUniversalTime(DateTime? dateTime)
        {
            return dateTime.HasValue ? ToUniversalTime(dateTime.Value) : null;
        }
    }
}
