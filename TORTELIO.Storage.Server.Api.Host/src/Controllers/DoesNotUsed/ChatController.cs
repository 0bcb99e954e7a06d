/*
 * Serves the authorized api/v2/Chat HTTP actions: creating and editing chat rooms, paging room
 * members, listing the caller's rooms, serving and uploading avatars, and managing membership,
 * roles, profiles and invite links. Every action takes the caller from CurrentUser and checks the
 * input and the caller's rights against the room and member repositories. It then hands the real
 * work to the chat, member and avatar managers, the file store or the message queue. Room creation
 * saves the room first and then invites its members, the creator included. The classes at the end
 * are the JSON bodies; the two room requests share IRoomSettings so GetChatSetting can turn their
 * flags into a ChatSettings value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Messages;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    [Obsolete("Delete", true)]
    [Route("api/v2/[controller]")]
    [Authorize]
    public class ChatController : BaseControllerV2Disabled
    {
        readonly IChatManager _chatManager;
        readonly IAvatarManager _avatarManager;
        readonly IPersistFileStorageService _persistFileStorageService;
        readonly IRabbitMqService _rabbitMqService;
        readonly ICustomerRepository _customerRepository;
        readonly IChatMemberRepository _chatMemberRepository;
        readonly IChatRoomRepository _chatRoomRepository;
        readonly IChatMemberManager _chatMemberManager;
        readonly IConfirmRequestsRepository _confirmRequestsRepository;
        readonly IMessageSettingsRepository _settingsRepository;
        readonly IUserRepository _userRepository;
        /// <summary>
        /// Names of ChatRoomInfoTypesEnum members that match no CallChatTypes name, built once per
        /// controller instance; Rooms passes this list so that rooms of call types are left out of
        /// the caller's room list.
        /// </summary>
        readonly List<string> _roomTypeWithoutCall;

        public ChatController(IChatManager chatManager,
            IAvatarManager avatarManager,
            IPersistFileStorageService persistFileStorageService,
            IRabbitMqService rabbitMqService,
            ICustomerRepository customerRepository,
            IChatMemberRepository chatMemberRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager,
            IConfirmRequestsRepository confirmRequestsRepository,
            IMessageSettingsRepository settingsRepository,
            IUserRepository userRepository)
        {
            _chatManager = chatManager;
            _avatarManager = avatarManager;
            _persistFileStorageService = persistFileStorageService;
            _rabbitMqService = rabbitMqService;
            _customerRepository = customerRepository;
            _chatMemberRepository = chatMemberRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _confirmRequestsRepository = confirmRequestsRepository;
            _settingsRepository = settingsRepository;
            _userRepository = userRepository;

            var callNames = Enum.GetNames(typeof(CallChatTypes))
                .ToList();

            // Types are matched by their names with case-sensitive ordinal equality, so a room
            // type is dropped only when a CallChatTypes member has exactly the same name.
            _roomTypeWithoutCall = Enum.GetNames(typeof(ChatRoomInfoTypesEnum))
                .Where(x => !callNames.Any(y => string.Equals(x, y)))
                .ToList();
        }

        /// <summary>
        /// Creates a room and returns its GroupUid with State New, or for the two-person call types
        /// returns an existing room for the same pair with State Exists. In that case nothing is
        /// saved and no one is invited.
        /// </summary>
        [HttpPost]
        [Route("Create")]
        public IActionResult Create([FromBody] ChatRoomRequest request)
        {
            if (request == null) {
                throw new InvalidOperationException("Empty data request");
            }

            // Whatever Jid the body carried is replaced by the caller's, so the creator added to
            // the members below is always the caller.
            request.Jid = CurrentUser.Jid;
            var members = request.Members;

            if (string.IsNullOrWhiteSpace(request.GroupUid)) {
                throw new InvalidOperationException("GroupUid can not be empty");
            }

            var type = ChatRoomInfoTypes.Get(request.Type);
            if (type == null) {
                throw new InvalidOperationException("Type is undefined");
            }

            // Rewrites Type as the parsed enum's name, so the response echoes the canonical name
            // rather than the raw input.
            request.Type = type.ToString();

            var response = new ChatRoomInviteResponse {
                GroupUid = request.GroupUid,
                Type = request.Type,
                State = ChatRoomInviteStateEnum.New
            };

            // CallWith and ConfNoVideo rooms are one-to-one: the caller is added to the members,
            // inviting by all members and the invite link are switched off, and exactly two
            // distinct members who are known users are required.
            if (type == ChatRoomInfoTypesEnum.CallWith || type == ChatRoomInfoTypesEnum.ConfNoVideo) {
                if (members == null) {
                    throw new InvalidOperationException("Cannot create group with empty members");
                }

                members.Add(CurrentUser.Jid);
                request.IsAllowInviteAllMembers = false;
                request.IsEnableLink = false;

                // Counts the users the repository finds for the list, which at this point includes
                // the caller.
                var hasUsers = _userRepository.GetByJids(members).Count();
                // Drops empty and repeated jids before the size check; for example ["a", "a",
                // caller] becomes ["a", caller], which has two entries and passes.
                members = members
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct().ToList();
                if (members.Count != 2 || hasUsers != 2) {
                    throw new InvalidOperationException("Group with type  must contain 2 members");
                }

                // request.Members is the same list object that the caller was added to above, so
                // the lookup searches rooms of this type for both participants.
                var chatRoomsJid = _chatRoomRepository.GetByUserJid(request.Members, type.Value);
                // Loads the members of the candidate rooms, keeps only the requested jids and
                // groups them by room. The first room in which two of them are found is taken as
                // the existing conversation. If Data is null, chatRooms stays null and a new room
                // is created.
                var chatRooms = _chatMemberRepository.Get(chatRoomsJid.Select(x => x.GroupUid), null)
                    .Data?.Where(x => request.Members.Any(t => t == x.Jid))
                    .GroupBy(x => x.GroupUid)
                    .FirstOrDefault(x => x.Count() == 2);

                if (chatRooms != null) {
                    response.GroupUid = chatRooms.Key;
                    response.State = ChatRoomInviteStateEnum.Exists;
                    return Ok(response);
                }
            }

            // The new room is owned by the caller and is enabled at once; its settings come from
            // the request flags, which for call types were forced off above.
            var roomData = new ChatRoomInfo {
                GroupUid = request.GroupUid,
                Type = type.Value,
                Description = request.Description,
                Photo = request.Photo,
                IsEnabled = true,
                OwnerId = CurrentUser.Id,
                Title = request.Title,
                Created = DateTime.UtcNow,
                ChatSetting = GetChatSetting(request)
            };
            _chatRoomRepository.Save(roomData);

            // Members may be null for room types other than the call types; the creator is always
            // added so that the invite below makes the caller a member too.
            members = members ?? new List<string>();
            if (!members.Contains(request.Jid)) {
                members.Add(request.Jid);
            }

            // Settings checks are skipped here, unlike the Invite action, and GetUsersWithCheck
            // turns the jids into users before the manager records them as Invited.
            _chatMemberManager.Invite(new Server.Services.Chats.Entities.ChatMemberInvite {
                UserId = roomData.OwnerId,
                MemberUsers = _chatMemberManager.GetUsersWithCheck(members),
                GroupUid = request.GroupUid,
                IsCheckSettings = false,
                State = ChatMemberStates.Invited,
                CurrentUser = CurrentUser,
                PushMessageSettingName = PushMessageSettings.NewTextMessage
            });

            return Ok(response);
        }

        /// <summary>
        /// Adds together the numeric values of the set flags; with neither flag set the result is
        /// 0, and with only IsEnableLink set it is ChatSettings.EnableLink.
        /// </summary>
        static ChatSettings GetChatSetting(IRoomSettings request)
        {
            var settings = request.IsAllowInviteAllMembers ? (int)ChatSettings.AllowInviteAllMembers : 0;
            settings += request.IsEnableLink ? (int)ChatSettings.EnableLink : 0;

            return (ChatSettings)settings;
        }

        /// <summary>
        /// Changes a room's title and description for its owner or an admin. If both are empty, the
        /// call returns before anything is loaded, so the setting flags alone are never applied.
        /// </summary>
        [HttpPost]
        [Route("UpdateRoom")]
        public void UpdateRoom([FromBody] UpdateRoomRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.GroupUid)) {
                throw new InvalidOperationException("UpdateRoom_GroupUid");
            }

            if (string.IsNullOrEmpty(request?.Title) && string.IsNullOrEmpty(request.Description)) {
                return;
            }

            var roomData = _chatRoomRepository.Get(request.GroupUid);
            var userId = CurrentUser.Id;
            if (roomData == null) {
                throw new EntityNotFoundException("UpdateRoom_Room");
            }

            if (roomData.OwnerId != userId && !_chatMemberRepository.IsAdmin(request.GroupUid, userId)) {
                throw new AccessDeniedException("Forbidden");
            }

            // Rebuilds the room from the stored copy. A non-empty Title or Description replaces
            // the stored value, while ChatSetting is recomputed entirely from the request flags
            // rather than merged with the stored ones.
            var roomUpdate = new ChatRoomInfo {
                Title = string.IsNullOrEmpty(request.Title) ? roomData.Title : request.Title,
                GroupUid = roomData.GroupUid,
                Id = roomData.Id,
                Members = new List<ChatMember>(),
                Type = roomData.Type,
                OwnerId = roomData.OwnerId,
                Description = string.IsNullOrEmpty(request.Description) ? roomData.Description : request.Description,
                ChatSetting = GetChatSetting(request),
                Created = roomData.Created,
                InviteLink = roomData.InviteLink,
                IsCanInvite = roomData.IsCanInvite,
                IsEnableLink = roomData.IsEnableLink,
                IsEnabled = roomData.IsEnabled,
                Json = roomData.Json,
                LastActivityDate = roomData.LastActivityDate,
                OwnerJid = roomData.OwnerJid,
                Password = roomData.Password,
                Photo = roomData.Photo,
                PinnedMessage = roomData.PinnedMessage
            };

            _chatRoomRepository.Save(roomUpdate);

            // Notifications go out only when the title actually changed; the push setting is
            // NewGroup when the room had no title before and ChangeGroupName otherwise.
            if (!string.Equals(roomData.Title, roomUpdate.Title)) {
                var pushData = new SendChatPushRequest {
                    Setting = string.IsNullOrEmpty(roomData.Title) ? PushMessageSettings.NewGroup : PushMessageSettings.ChangeGroupName,
                    Room = roomData,
                    Sender = CurrentUser,
                    Users = new List<User> {
                        CurrentUser
                    }
                };

                // The stored room had a title, so the group-name-changed push is sent with that
                // previous title. Otherwise the NewGroup chat push built above goes to the caller
                // alone.
                if (!string.IsNullOrEmpty(roomData.Title)) {
                    _chatMemberManager.SendGroupNameChangedPush(CurrentUser.Id, roomData.GroupUid, roomData.Title);
                } else {
                    _chatMemberManager.SendChatPush(pushData);
                }
            }
        }

        /// <summary>
        /// Returns one page of a room's members together with the room's details, for the owner or
        /// a member only.
        /// </summary>
        [HttpGet]
        [Route("Members")]
        public IActionResult Members(string room, int offset = 0, int count = 100)
        {
            if (string.IsNullOrEmpty(room))
                throw new InvalidOperationException("Room can not be empty");
            var clientJid = CurrentUser.Id;
            var roomData = _chatRoomRepository.Get(room);
            if (roomData == null)
                throw new InvalidOperationException("Room not found");
            if (roomData.OwnerId != clientJid && !_chatMemberRepository.IsMember(room, clientJid))
                throw new AccessDeniedException("Forbidden");
            // The page size is capped by the ChatRoomMemberMaxCount message setting, defaulting to
            // "100" when it is missing. A non-numeric value makes int.Parse throw. Example: count
            // 500 with a setting of 200 gives a page of 200.
            var maxCount = _settingsRepository.Get("ChatRoomMemberMaxCount")?.FirstOrDefault()?.Value ?? "100";
            var countMax = int.Parse(maxCount);
            if (count > countMax) {
                count = countMax;
            }
            var queryChatMembers = _chatMemberRepository.Get(room, new QueryPaging
            {
                Offset = offset,
                PageSize = count,
            });

            var result = new ChatRoomMemberResponse
            {
                Items = queryChatMembers.Data,
                TotalCount = queryChatMembers.TotalCount,
                Offset = offset,
                Type = roomData.Type,
                Title = roomData.Title,
                Description = roomData.Description,
                PinnedMessage = roomData.PinnedMessage,
                IsEnabled = roomData.IsEnabled,
                OwnerId = roomData.OwnerId,
                OwnerJid = roomData.OwnerJid,
                Password = roomData.Password,
            };

            return Ok(result);
        }

        [HttpGet]
        [Route("Rooms")]
        public IActionResult Rooms()
        {
            // Lists the caller's rooms, leaving out the call types through _roomTypeWithoutCall.
            return Ok(_chatManager.Get(CurrentUser.Id, _roomTypeWithoutCall));
        }

        [HttpGet]
        [Route("UserInfo")]
        public IActionResult UserInfo()
        {
            // Combines the caller's confirm requests and customer record into the short user form.
            var users = _confirmRequestsRepository.Get(CurrentUser.Id);
            var customer = _customerRepository.Get(CurrentUser.CustomerId);
            return Ok(CurrentUser.MapShort(users, customer));
        }

        /// <summary>
        /// The numeric type is cast to AvatarType as is, and the action returns 404 unless the
        /// manager supplies both a stream and the avatar's metadata.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("GetAvatar")]
        public IActionResult GetAvatar(long id, int numPhoto, int type)
        {
            var avatarModel = _avatarManager.GetAvatar(id, (AvatarType)type, numPhoto);
            if (avatarModel?.Stream == null || avatarModel?.Avatar == null) {
                return NotFound();
            }

            var stream = avatarModel.Stream;
            var avatar = avatarModel.Avatar;
            return File(stream, avatar.MimeType, avatar.FileName);
        }

        /// <summary>
        /// Replaces a room's avatar for its owner or an admin: the single uploaded file is checked
        /// to be a decodable image, stored, and announced on the message queue, and the room's Id
        /// is returned.
        /// </summary>
        [HttpPost]
        [Route("UploadAvatar")]
        public IActionResult UploadAvatar(string room, IFormFileCollection files)
        {
            if (string.IsNullOrWhiteSpace(room)) {
                throw new InvalidOperationException("room can not be empty");
            }

            if (files.Count != 1) {
                return BadRequest("No image file"); ;
            }

            var roomData = _chatRoomRepository.Get(room);
            if (roomData == null) {
                throw new InvalidOperationException("room not found");
            }

            if (roomData.OwnerId != CurrentUser.Id && !_chatMemberRepository.IsAdmin(room, CurrentUser.Id)) {
                throw new AccessDeniedException("Forbidden");
            }

            foreach (var file in files) {
                var entities = new List<PersistAvatarEntity>();
                var persistFileMessage = new PersistAvatarEntity {
                    Id = roomData.Id,
                    Type = AvatarType.Room
                };
                entities.Add(persistFileMessage);

                // The file name is HTML-decoded before it is recorded; the MIME type and length
                // are taken from the upload as sent.
                var message = new PersistAvatarImageMessage {
                    Entities = entities,
                    FileName = WebUtility.HtmlDecode(file.FileName),
                    MimeType = file.ContentType,
                    CurrentUserId = CurrentUser.Id,
                    ContentLength = file.Length,
                };

                // The upload is buffered in memory so that it can be read twice: once to decode it
                // as a Bitmap, which rejects non-images with 400, and once to save it. The
                // position is reset to 0 before each read.
                var stream = new MemoryStream();
                file.CopyTo(stream);
                try {
                    stream.Position = 0;
                    using (new Bitmap(stream)) { }
                } catch (Exception) {
                    return BadRequest("Unknown image format");
                }
                stream.Position = 0;
                // The storage id is put on the message before it is published, so whatever
                // consumes the message can find the saved bytes.
                message.FileStorageId = _persistFileStorageService.Save(persistFileMessage.ExtId, stream);
                _rabbitMqService.Publish(message);
                return Ok(new ResultData<long>(persistFileMessage.Id));
            }

            return Ok(-1);
        }

        /// <summary>
        /// Invites users to an existing room in the caller's name; unlike Create, the manager is
        /// asked to check the room settings.
        /// </summary>
        [HttpPost]
        [Route("Invite")]
        public void Invite([FromBody] ChatRoomInviteRequest request)
        {
            if (request == null) {
                throw new InvalidOperationException("request not set");
            }

            _chatMemberManager.Invite(new Server.Services.Chats.Entities.ChatMemberInvite {
                GroupUid = request.GroupUid,
                MemberUsers = _chatMemberManager.GetUsersWithCheck(request.MembersJid),
                UserId = CurrentUser.Id,
                IsCheckSettings = true,
                State = ChatMemberStates.Invited,
                CurrentUser = CurrentUser,
                PushMessageSettingName = PushMessageSettings.NewTextMessage
            });
        }

        [HttpPost]
        [Route("DeleteMembers")]
        public void DeleteMembers([FromBody] DeleteChatMembersRequest request)
        {
            if (request == null) {
                throw new InvalidOperationException("request not set");
            }

            // The listed members are removed by the member manager, which receives the caller so
            // it can apply its own rules.
            _chatMemberManager.Delete(new Server.Services.Chats.Entities.DeleteChatMembers {
                GroupUid = request.GroupUid,
                MembersJid = request.MembersJid,
                CurrentUser = CurrentUser
            });
        }

        /// <summary>
        /// Leaving is a delete of the caller's own jid through the same manager call that
        /// DeleteMembers uses.
        /// </summary>
        [HttpPost]
        [Route("LeaveRoom")]
        public void LeaveRoom([FromBody] LeaveRoomRequest request)
        {
            if (request == null) {
                throw new InvalidOperationException("request not set");
            }

            _chatMemberManager.Delete(new Server.Services.Chats.Entities.DeleteChatMembers {
                GroupUid = request.GroupUid,
                MembersJid = new List<string> { CurrentUser.Jid },
                CurrentUser = CurrentUser
            });
        }

        /// <summary>
        /// A missing body gives 400; otherwise the whole list of role changes goes to the member
        /// manager in one call.
        /// </summary>
        [HttpPost]
        [Route("UpdateRole")]
        public IActionResult UpdateRole([FromBody] ChatMemberRole[] request)
        {
            if (request == null)
                return BadRequest();

            _chatMemberManager.UpdateRole(request.ToList());
            return Ok();
        }

        /// <summary>
        /// The target user is always the caller. A null body is still passed on to the manager
        /// unchanged.
        /// </summary>
        [HttpPost]
        [Route("UpdateProfile")]
        public void UpdateProfile([FromBody] ChatMemberUpdateProfile request)
        {
            if (request != null) {
                request.UserJid = CurrentUser.Jid;
            }

            _chatMemberManager.UpdateProfile(request);
        }

        /// <summary>
        /// The request and the caller are passed straight to the member manager.
        /// </summary>
        [HttpPost]
        [Route("UpdateState")]
        public void UpdateState([FromBody] ChatMemberUpdateStateRequest request)
        {
            _chatMemberManager.UpdateState(request, CurrentUser);
        }

        /// <summary>
        /// Resolves an invite link for the caller through the chat manager.
        /// </summary>
        [HttpGet]
        [Route("Link")]
        public IActionResult GetByLink(string link)
        {
            return Ok(_chatManager.GetByLink(link, CurrentUser.Id));
        }

        /// <summary>
        /// Creates a new invite link for a room. The caller must be an admin, and the room must
        /// exist and have the EnableLink bit set. Each failure, including an empty room id, gives
        /// the same Forbidden error.
        /// </summary>
        [HttpGet]
        [Route("GenerateLink")]
        public IActionResult GenerateLink(string room)
        {
            if (string.IsNullOrEmpty(room) || !_chatMemberRepository.IsAdmin(room, CurrentUser.Id)) {
                throw new AccessDeniedException("Forbidden");
            }

            var roomData = _chatRoomRepository.Get(room);
            if (roomData == null || (roomData.ChatSetting & ChatSettings.EnableLink) == 0) {
                throw new AccessDeniedException("Forbidden");
            }

            // The returned room carries the new link and its full member list, read without
            // paging.
            roomData.InviteLink = _chatRoomRepository.GenerateLink(room);
            roomData.Members = _chatMemberRepository.Get(room).Data;

            return Ok(roomData);
        }

        /// <summary>
        /// Joins the caller to a room by invite link; an empty link throws a plain Exception.
        /// </summary>
        [HttpGet]
        [Route("RegisterLink")]
        public void RegisterLink(string link)
        {
            if (string.IsNullOrEmpty(link)) {
                throw new Exception("Empty Link");
            }

            _chatManager.Registry(link, CurrentUser);
        }
    }

    /// <summary>
    /// Body returned by Create: the room's GroupUid, its canonical type name and whether it is New
    /// or already Exists.
    /// </summary>
    public sealed class ChatRoomInviteResponse
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public ChatRoomInviteStateEnum State { get; set; }
    }

    /// <summary>
    /// One page of members from Members, with TotalCount for paging and the room details copied
    /// from the stored room.
    /// </summary>
    public sealed class ChatRoomMemberResponse
    {
        public IEnumerable<ChatMember> Items { get; set; }
        public int TotalCount { get; set; }
        public int Offset { get; set; }
        public ChatRoomInfoTypesEnum Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string PinnedMessage { get; set; }
        public long OwnerId { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }
        public string OwnerJid { get; set; }
    }

    /// <summary>
    /// Body of Invite: the room and the jids of the users to invite.
    /// </summary>
    public sealed class ChatRoomInviteRequest
    {
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }

    /// <summary>
    /// Body of DeleteMembers: the room and the jids to remove.
    /// </summary>
    public sealed class DeleteChatMembersRequest
    {
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }

    /// <summary>
    /// Body of LeaveRoom; only the room is needed, since the member is the caller.
    /// </summary>
    public sealed class LeaveRoomRequest
    {
        public string GroupUid { get; set; }
    }

    public sealed class ChatRoomSetAdminRequest
    {
        public string GroupUid { get; set; }
        public List<string> MembersJid { get; set; }
    }

    /// <summary>
    /// Body of Create. Jid is overwritten with the caller's, Type must parse through
    /// ChatRoomInfoTypes, and the two flags become the room's ChatSetting.
    /// </summary>
    public sealed class ChatRoomRequest: IRoomSettings
    {
        public string Jid { get; set; }
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Photo { get; set; }
        public string InviteLink { get; set; }
        public string PinnedMessage { get; set; }
        public string Password { get; set; }
        public List<string> Members { get; set; }
        public bool IsAllowInviteAllMembers { get; set; }
        public bool IsEnableLink { get; set; }
    }

    /// <summary>
    /// Body of UpdateRoom. Empty Title or Description keeps the stored value, while the two flags
    /// always replace the stored settings.
    /// </summary>
    public sealed class UpdateRoomRequest : IRoomSettings
    {
        public string GroupUid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }

        public bool IsAllowInviteAllMembers { get; set; }

        public bool IsEnableLink { get; set; }
    }
}
