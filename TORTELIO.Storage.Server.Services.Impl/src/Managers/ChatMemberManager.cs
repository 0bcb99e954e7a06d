/*
 * Manages chat room membership: validates member lists, invites, removes, changes roles, profiles
 * and member states, and sends group notifications through the RabbitMQ service. Invite and Delete
 * load the room and its member list from the repositories, check the caller's rights, write the
 * changes, then re-read members to decide on follow-up work such as deleting an empty room or
 * publishing messages. UpdateState routes each requested state through a small transition table
 * held in the InternalSet* helpers, passing the caller and target in an InternalUpdateState.
 * SendChatPush first runs SendPushPrepareAndCheck, which fills in a missing room, recipients,
 * members and title on the request itself. It then maps the push setting to one notification
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    using Common = TORTELIO.Storage.Server.Common;

    /// <summary>
    /// Stateless apart from the injected repositories and services, so one instance can serve many
    /// calls; UpdateRole relies on this when it runs groups in parallel.
    /// </summary>
    public class ChatMemberManager: IChatMemberManager
    {
        /// <summary>
        /// Dependencies are assigned only in the constructor and never reassigned afterwards.
        /// </summary>
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberRepository _chatMemberRepository;
        private readonly IRabbitMqService _rabbitMqService;
        private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        /// <summary>
        /// Stores each dependency as given; nothing is resolved or validated here.
        /// </summary>
        public ChatMemberManager(
            IChatRoomRepository chatRoomRepository,
            IChatMemberRepository chatMemberRepository,
            IRabbitMqService rabbitMqService,
            IChatUserRelationsRepository chatUserRelationsRepository,
            IUserRepository userRepository,
            IMessageSettingsService messageSettingsService
        )
        {
            _chatRoomRepository = chatRoomRepository;
            _chatMemberRepository = chatMemberRepository;
            _rabbitMqService = rabbitMqService;
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _userRepository = userRepository;
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// Resolves jids to users and requires every jid to exist. For example, ["a","b"] where
        /// only "a" is found throws; ["a","a"] with "a" found returns one user, because the result
        /// comes from a dictionary keyed by Jid.
        /// </summary>
        public List<User> GetUsersWithCheck(List<string> membersJid)
        {
            if (membersJid == null || !membersJid.FastAny())
                throw new InvalidOperationException("MembersJid not set");

            // ToDictionary throws if the repository returns two users with the same Jid, so each
            // jid must map to exactly one user.
            var users = _userRepository.GetByJids(membersJid).ToDictionary(x => x.Jid);

            // Every requested jid must be a key, so one unknown jid fails the whole call rather
            // than returning a partial list.
            if (users == null || membersJid.Any(x => !users.ContainsKey(x)))
                throw new InvalidOperationException("Contact is not a TORTELIO user");

            return users.Values.ToList();
        }

        /// <summary>
        /// Adds the requested users to an existing room. The caller must be a member or the owner.
        /// When settings are checked, the caller must also be allowed to invite. Returns the room
        /// with its member list reloaded after the save.
        /// </summary>
        public ChatRoomInfo Invite(ChatMemberInvite request)
        {
            if (request.MemberUsers == null || !request.MemberUsers.FastAny())
                throw new InvalidOperationException("MembersJid not set");

            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new InvalidOperationException("GroupUid can not be empty");

            var info = _chatRoomRepository.Get(request.GroupUid);

            if (info == null)
            {
                throw new InvalidOperationException("Room not bee found");
            }

            var userId = request.UserId;

            // This member snapshot is taken before the save and is used only for the permission
            // checks below.
            var members = _chatMemberRepository.Get(request.GroupUid).Data;

            // The owner may invite even without a member row, so ownership alone passes this
            // check.
            if (!members.FastAny(x => x.UserId == userId) && info.OwnerId != userId)
                throw new InvalidOperationException("Current user is not member room");

            // With IsCheckSettings on, a room lacking the MemberCanEnter flag accepts invites only
            // from the owner or an admin member; with the flag set, any member may invite.
            if (request.IsCheckSettings
                    && !info.ChatSetting.HasFlag(ChatSettings.MemberCanEnter) &&
                    info.OwnerId != userId &&
                    !members.FastAny(x => x.UserId == userId && x.IsAdmin)
               )
            {
                throw new InvalidOperationException("Invite from non-admins are not allowed");
            }

            var chatMembers = new List<ChatMember>();
            // Relations owned by the inviting user; a relation to a contact whose State is below
            // zero causes that contact to be left out of the saved members.
            var posUserRelations = _chatUserRelationsRepository.GetPosState(request.UserId);
            foreach (var user in request.MemberUsers)
            {
                // Skipped users produce no member row, but they still appear in the jid list
                // published for channels below.
                if (!posUserRelations.FastAny(x => x.ContactId == user.ContactId && x.State < 0))
                {
                    var chatMember = user.MapChatMember(info);
                    // The room owner is always stored as Approve, whatever state the request asks
                    // for; everyone else gets request.State.
                    chatMember.State = (int)(info.OwnerId == user.Id ? ChatMemberStates.Approve : request.State);

                    chatMembers.Add(chatMember);
                }
            }

            // Saved in one call, so an empty list reaches the repository when every invitee was
            // filtered out.
            _chatMemberRepository.Save(chatMembers);

            var memberJdsList = request.MemberUsers.Select(x => x.Jid).ToList();
            // Channel and PostChannel rooms get an AddUserMemberMessage carrying the owner and all
            // requested jids, instead of the chat push sent further down.
            if (info.Type == ChatRoomInfoTypesEnum.Channel ||
                info.Type == ChatRoomInfoTypesEnum.PostChannel)
            {
                _rabbitMqService.Publish(new AddUserMemberMessage()
                {
                    OwnerId = info.OwnerId,
                    MemberJds = memberJdsList
                });
            }

            //Re-read members list
            info.Members = _chatMemberRepository.Get(info.GroupUid)?.Data;

            // A push needs both IsSendPush and a setting name, and is never sent for Channel or
            // PostChannel rooms.
            if (request.IsSendPush)
            {
                if (request.PushMessageSettingName.HasValue)
                {
                    if (info.Type != ChatRoomInfoTypesEnum.Channel &&
                    info.Type != ChatRoomInfoTypesEnum.PostChannel)
                    {
                        // Passes the already loaded room with its fresh member list, so
                        // SendPushPrepareAndCheck does not query the room again.
                        SendChatPush(new SendChatPushRequest()
                        {
                            Setting = request.PushMessageSettingName.Value,
                            Room = info,
                            Sender = request.CurrentUser,
                            Users  = request.MemberUsers
                        });
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Completes a push request in place and returns true when the push must be skipped. It
        /// loads the room from GroupUid and the users from UserJids only when those are missing.
        /// Skips when room, sender or recipients are absent, and for channel rooms unless the
        /// setting is InviteRequest.
        /// </summary>
        private bool SendPushPrepareAndCheck(SendChatPushRequest request)
        {
            if (request.Room == null && !string.IsNullOrEmpty(request.GroupUid))
                request.Room = _chatRoomRepository.Get(request.GroupUid);

            // Users given directly take priority; UserJids are looked up only when Users is empty
            // or null.
            if (!request.Users.FastAny() && request.UserJids.FastAny())
                request.Users = _userRepository.GetByJids(request.UserJids).ToList();

            if (request.Room == null ||
                request.Sender == null ||
                request.Users == null || !request.Users.Any() ||
                (request.Setting != PushMessageSettings.InviteRequest &&
                 (request.Room.Type == ChatRoomInfoTypesEnum.Channel || request.Room.Type == ChatRoomInfoTypesEnum.PostChannel))
                )
                return true;


            // Members are loaded only when the room carries none, and they are needed for the
            // fallback title below.
            if (!request.Room.Members.FastAny() && !string.IsNullOrEmpty(request.Room.GroupUid))
                request.Room.Members = _chatMemberRepository.Get(request.Room.GroupUid)?.Data;

            // An untitled room is named after its first five members, joined with commas; members
            // Ann and Bob give "Ann, Bob". Members beyond the fifth are left out of the title.
            if (string.IsNullOrEmpty(request.Room.Title) && request.Room.Members.FastAny())
                request.Room.Title = string.Join(", ", request.Room.Members.Take(5).Select(x => x.Name));
            return false;
        }

        /// <summary>
        /// Sends a ChangedGroupName notification with the old title straight away, without loading
        /// the room or running the skip checks of SendChatPush.
        /// </summary>
        public void SendGroupNameChangedPush(long performedActionUser, string roomUid, string oldTitle)
        {
            _rabbitMqService.Send(
                new SystemGroupNotificationMessage
                {
                    PerformedActionUserId = performedActionUser,
                    RoomUid = roomUid,
                    roomOldTitle = oldTitle,
                    NotificationType = SystemGroupNotificationType.ChangedGroupName
                }
            );
        }

        /// <summary>
        /// Publishes one notification for the given setting after SendPushPrepareAndCheck has
        /// filled in the request. Settings without a case here send nothing.
        /// </summary>
        public void SendChatPush(SendChatPushRequest request)
        {
            if (SendPushPrepareAndCheck(request))
                return;

            // InviteReject, InviteAccept and MemberCanEnterChanged all become an Update
            // notification listing the affected user ids. The room-level changes send no user
            // list. Only InviteRequest goes through SendInvitePush, which publishes a personal
            // push to each user.
            switch (request.Setting)
            {
                case PushMessageSettings.InviteReject:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.Update
                        }
                    );
                    break;

                // Removing members is reported with the GroupDeleted type, the same type that
                // SendUserDeletedAnotherUserPush uses.
                case PushMessageSettings.DeleteMemberRemove:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.GroupDeleted
                        }
                    );
                    break;
                case PushMessageSettings.InviteRequest:
                    SendInvitePush(request);
                    break;

                case PushMessageSettings.InviteAccept:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.Update
                        }
                    );
                    break;

                case PushMessageSettings.RoomNameChanged:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.ChangedGroupName
                        }
                    );
                    break;

                case PushMessageSettings.RoomTitleChanged:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.ChangedGroupDescription
                        }
                    );
                    break;

                case PushMessageSettings.RoomPhotoChanged:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.AvatarGroupChanged
                        }
                    );
                    break;

                case PushMessageSettings.MemberCanEnterChanged:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            AffectedUserIds = request.Users.Select(a => a.Id).ToList(),
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.Update
                        }
                    );
                    break;

                case PushMessageSettings.MemberMakeAdmin:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.AdminAssigned
                        }
                    );
                    break;

                case PushMessageSettings.MemberRemoveAdmin:
                    _rabbitMqService.Send(
                        new SystemGroupNotificationMessage
                        {
                            PerformedActionUserId = request.Sender.Id,
                            RoomUid = request.Room.GroupUid,
                            NotificationType = SystemGroupNotificationType.AdminRemoved
                        }
                    );
                    break;
            }
        }

        /// <summary>
        /// Publishes one push per recipient, each with a new Guid as its message id. The sender jid
        /// and the text template come from message settings keyed by "PushMessage|" plus a suffix,
        /// with built-in fallbacks when no setting is stored.
        /// </summary>
        private void SendInvitePush(SendChatPushRequest request)
        {
            if (request.Sender == null)
                return;

            var senderJid = _messageSettingsService.Get("PushMessage|SenderJid") ?? "1234";
            // The key uses the enum name of the setting, so on this path it is
            // "PushMessage|InviteRequest".
            var title = _messageSettingsService.Get($"PushMessage|{request.Setting}");

            // The fallback is a format string whose {0} placeholder receives the sender's name
            // below.
            if (string.IsNullOrEmpty(title))
            {
                // NOTE: не меняем, если нет записи в БД
                title = "{0} отправил(-а) запрос на добавление в Ваш список контактов";
            }

            foreach (var user in request.Users)
            {
                _rabbitMqService.Publish(new PushNotificationMessage()
                {
                    SenderJid = senderJid,
                    RecipientJid = user.Jid,
                    Message = string.Format(title, string.IsNullOrEmpty(request.Sender.Name) ? request.Sender?.Contact?.PhoneNumber : request.Sender.Name),
                    MessageId = Guid.NewGuid().ToString(),
                    ChatId = request.Room.GroupUid,
                    NotificationHeader = null
                });
            }
        }

        private static string GetUserName(User user, List<ChatUserRelation> userRelations, long recipientId)
        {
            return user.Name;
        }

        /// <summary>
        /// Removes the given jids from a room and tells the affected users. A caller removing only
        /// themself needs no rights; removing anyone else needs ownership or admin membership. Does
        /// nothing when the room is missing.
        /// </summary>
        public void Delete(DeleteChatMembers request)
        {
            if (request?.MembersJid == null)
                throw new InvalidOperationException("MembersJid not set");

            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new InvalidOperationException("GroupUid can not be empty");

            var userId = request.CurrentUser.Id;
            var userJids = request.MembersJid;

            var info = _chatRoomRepository.Get(request.GroupUid);

            if (info == null)
            {
                return;
            }

            // This list is kept as a snapshot from before the delete; the ids of removed users are
            // read from it at the end, after their rows are gone.
            info.Members = _chatMemberRepository.Get(request.GroupUid).Data;

            // проверяем на админство, кроме того, чтобы удалить самого себя
            if (userJids.Any(x => !string.Equals(x, request.CurrentUser.Jid)) &&
                info.OwnerId != userId &&
                !info.Members.FastAny(x => x.UserId == userId && x.IsAdmin))
                throw new AccessViolationException("No access rights to delete users from chat");


            // Members are deleted before the remaining list is read, so the checks below see the
            // room as it is after removal.
            _chatMemberRepository.DeleteMember(request.GroupUid, userJids);

            var members = _chatMemberRepository.Get(request.GroupUid);
            // A room left with no members is deleted, with the caller's id passed to the
            // repository.
            if (members?.Data == null || !members.Data.Any())
            {
                _chatRoomRepository.Delete(request.GroupUid, userId);
            }

            // при удалении пользователя из группы в ней может не остаться участников
            if (Enum.TryParse(info.Type.ToString(), true, out CallChatTypes x) && members?.TotalCount == 1)
            {
                var member = members.Data?.FirstOrDefault();
                if (member != null)
                {
                    _chatMemberRepository.DeleteMember(request.GroupUid, member.Jid);
                    _chatRoomRepository.Delete(request.GroupUid, userId);
                }
            }

            // Jids that were not members match nothing here, so they add no ids to the
            // notification.
            var deletedMemberIds = info.Members
               .Where(a => request.MembersJid.Contains(a.Jid))
               .Select(a => a.UserId)
               .ToList();

            SendUserDeletedAnotherUserPush(request.CurrentUser, deletedMemberIds, info);
        }

        /// <summary>
        /// Sends one GroupDeleted notification naming the acting user and every removed member id.
        /// </summary>
        private void SendUserDeletedAnotherUserPush(
            User subject,
            List<long> deletedMemberIds,
            ChatRoomInfo roomInfo
        )
        {
            _rabbitMqService.Send(
                new SystemGroupNotificationMessage
                {
                    PerformedActionUserId = subject.Id,
                    RoomUid = roomInfo.GroupUid,
                    NotificationType = SystemGroupNotificationType.GroupDeleted,
                    AffectedUserIds = deletedMemberIds
                }
            );
        }

        /// <summary>
        /// Builds a push that lists up to three removed names and appends a count for the rest.
        /// With five removed members, it shows the first three names followed by a suffix with 2.
        /// The push is published from the acting user to the given member.
        /// </summary>
        private void SendUserDeletedFromGroupPush(
            User subject,
            ChatMember _object,
            ChatRoomInfo roomInfo,
            List<ChatMember> deletedMembers
        )
        {
            var actionUserName = subject.Name;

            var preview = 3;
            var allUserNames = deletedMembers.Select(a => a.Name).ToList();
            var moreUsersCount = deletedMembers.Count - preview;
            var deletedUsers = string.Join(", ", allUserNames.Take(preview));
            if (moreUsersCount > 0)
            {
                deletedUsers += $"и ещё {moreUsersCount}";
            }

            // to anather user
            var message = SystemGroupMessageHelper.DeletedFromGroup(actionUserName, deletedUsers,
                roomInfo.Title);

            _rabbitMqService.Publish(new PushNotificationMessage()
            {
                NotificationHeader = null,
                SenderJid = subject.Jid,
                RecipientJid = _object.Jid,
                Message = message,
                MessageId = Guid.NewGuid().ToString(),
                ChatId = roomInfo.GroupUid
            });
        }

        /// <summary>
        /// Publishes the removal text built from the room title to the given member, using a new
        /// Guid as the message id.
        /// </summary>
        private void SendYouHaveBeenDeletedPush(User subject, ChatMember _object, ChatRoomInfo roomInfo)
        {
            _ = SystemGroupMessageHelper.PushTitle(roomInfo.Title);
            var pushTitle = SystemGroupMessageHelper.UserDeletedFromGroup(roomInfo.Title);

            _rabbitMqService.Publish(new PushNotificationMessage()
            {
                NotificationHeader = null,
                SenderJid = subject.Jid,
                RecipientJid = _object.Jid,
                Message = pushTitle,
                MessageId = Guid.NewGuid().ToString(),
                ChatId = roomInfo.GroupUid
            });
        }

        /// <summary>
        /// Validates all entries before any write, so one bad entry stops the whole batch. Then it
        /// updates the roles of each room separately.
        /// </summary>
        public void UpdateRole(List<ChatMemberRole> request)
        {
            if (request == null || !request.Any())
                throw new InvalidOperationException("request can not be empty");

            if (request.Any(x => string.IsNullOrEmpty(x.GroupUid)))
                throw new InvalidOperationException("GroupUid can not be empty");

            if (request.Any(x => string.IsNullOrEmpty(x.MembersJid)))
                throw new InvalidOperationException("MembersJid can not be empty");

            // NOTE: in most cases single GroupUid, so Parallel will not speedup any noticeably
            Parallel.ForEach(request.GroupBy(x => x.GroupUid), itm =>
            {
                var itmMembers = itm.ToList();
                var group = _chatRoomRepository.Get(itm.Key);

                // Entries for a room that no longer exists are skipped without an error.
                if (group != null)
                {
                    // An entry that would leave the room owner without admin rights is changed in
                    // place to IsAdmin = true, so the owner stays an admin. The caller's request
                    // list sees this change.
                    var owner = itmMembers.FirstOrDefault(x => string.Equals(group.OwnerJid, x.MembersJid)
                                                               && !x.IsAdmin);

                    if (owner != null)
                    {
                        owner.IsAdmin = true;
                    }

                    _chatMemberRepository.UpdateRole(itmMembers);
                }
            });
        }

        /// <summary>
        /// At least one of CanSendMessages or CanSendNotification must be set; a request with both
        /// null is rejected as empty.
        /// </summary>
        public void UpdateProfile(ChatMemberUpdateProfile request)
        {
            if (request == null || (request.CanSendMessages == null && request.CanSendNotification == null))
                throw new InvalidOperationException("request can not be empty");

            if (string.IsNullOrEmpty(request.GroupUid))
                throw new InvalidOperationException("GroupUid can not be empty");

            _chatMemberRepository.UpdateProfile(request);
        }


        /// <summary>
        /// Moves one member to a new state on behalf of user. Both the caller and the target must
        /// have rows in the room, and the target is matched by jid ignoring case. The target's
        /// current state and the caller's rights decide whether anything changes; undefined
        /// requested values are rejected first.
        /// </summary>
        public void UpdateState(ChatMemberUpdateStateRequest request, User user)
        {
            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new Exception("GroupUid");

            if (string.IsNullOrEmpty(request?.UserJid))
                throw new Exception("UserJid");

            if (!Enum.IsDefined(typeof(ChatMemberStates), request.State))
                throw new Exception("State");

            var state = (ChatMemberStates)request.State;
            var chatMember = _chatMemberRepository.Get(request.GroupUid).Data;
            if (!chatMember.FastAny())
                throw new Exception("Member not found");

            // Admin rights in the transitions come only from this row's IsAdmin flag; room
            // ownership is not checked here.
            var currentUserMember = chatMember.FirstOrDefault(x => x.UserId == user.Id);
            var userMember = chatMember.FirstOrDefault(x => string.Equals(x.Jid, request.UserJid,
                StringComparison.InvariantCultureIgnoreCase));

            if (currentUserMember == null)
                throw new Common.Exceptions.AccessDeniedException("Forbidden");

            if (userMember == null)
                throw new Exception("Member not found");

            var data = new InternalUpdateState()
            {
                CurrentUserId = user.Id,
                CurrentUserIsAdmin = currentUserMember.IsAdmin,
                UserMember = userMember
            };

            // Requested states are paired: Undefined and Invited use the same helper, as do Reject
            // and Kicked, and Approve and ApproveWithMessageHistory. The exact value asked for
            // only picks the helper.
            switch (state)
            {
                case ChatMemberStates.Undefined:
                case ChatMemberStates.Invited:
                    InternalSetInvited(data);
                    break;
                case ChatMemberStates.Reject:
                case ChatMemberStates.Kicked:
                    InternalSetRejected(data);
                    break;
                case ChatMemberStates.Approve:
                case ChatMemberStates.ApproveWithMessageHistory:
                    InternalSetApprove(data);
                    // The InviteAccept push is sent even when InternalSetApprove changed nothing
                    // because the target's current state had no case.
                    SendChatPush(new SendChatPushRequest()
                    {
                        Setting = PushMessageSettings.InviteAccept,
                        GroupUid = request.GroupUid,
                        Sender = user,
                        UserJids = new List<string>()
                        {
                            request.UserJid
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Only Reject and Kicked members change here: a rejecting member may re-invite only
        /// themself, and an admin may reset a kicked member to Undefined. Any other current state
        /// is left as it is without an error.
        /// </summary>
        private void InternalSetInvited(InternalUpdateState data)
        {
            switch ((ChatMemberStates)data.UserMember.State)
            {
                case ChatMemberStates.Reject:
                    if (data.CurrentUserId != data.UserMember.UserId)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Invited);
                    break;
                case ChatMemberStates.Kicked:
                    if (!data.CurrentUserIsAdmin)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Undefined);
                    break;
            }
        }

        /// <summary>
        /// From Undefined, a member declining themself becomes Reject, while an admin removing them
        /// deletes the row. From Invited it is the reverse: self deletes the row and an admin marks
        /// Kicked. Other states are left unchanged.
        /// </summary>
        private void InternalSetRejected(InternalUpdateState data)
        {
            switch ((ChatMemberStates)data.UserMember.State)
            {
                case ChatMemberStates.Undefined:
                    if (!data.CurrentUserIsAdmin && data.CurrentUserId != data.UserMember.UserId)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    if (data.CurrentUserId == data.UserMember.UserId)
                        _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Reject);
                    else
                        _chatMemberRepository.DeleteMember(data.UserMember.GroupUid, data.UserMember.Jid);

                    break;
                case ChatMemberStates.Invited:
                    if (!data.CurrentUserIsAdmin && data.CurrentUserId != data.UserMember.UserId)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    if (data.CurrentUserId == data.UserMember.UserId)
                        _chatMemberRepository.DeleteMember(data.UserMember.GroupUid, data.UserMember.Jid);
                    else
                        _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Kicked);

                    break;
            }
        }

        /// <summary>
        /// A member in Reject or Undefined may accept only for themself and gets
        /// ApproveWithMessageHistory. A Kicked or Invited member needs an admin and gets plain
        /// Approve. Members already approved are left unchanged.
        /// </summary>
        private void InternalSetApprove(InternalUpdateState data)
        {
            switch ((ChatMemberStates)data.UserMember.State)
            {
                case ChatMemberStates.Reject:
                case ChatMemberStates.Undefined:
                    if (data.CurrentUserId != data.UserMember.UserId)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.ApproveWithMessageHistory);
                    break;
                case ChatMemberStates.Kicked:
                case ChatMemberStates.Invited:
                    if (!data.CurrentUserIsAdmin)
                        throw new Common.Exceptions.AccessDeniedException("Forbidden");

                    _chatMemberRepository.UpdateState(data.UserMember, ChatMemberStates.Approve);
                    break;
            }
        }

        /// <summary>
        /// Carries the caller's id, their IsAdmin flag and the target member row from UpdateState
        /// into the transition helpers.
        /// </summary>
        private class InternalUpdateState
        {
            public long CurrentUserId { get; set; }
            public bool CurrentUserIsAdmin { get; set; }
            public ChatMember UserMember { get; set; }
        }
    }
}
