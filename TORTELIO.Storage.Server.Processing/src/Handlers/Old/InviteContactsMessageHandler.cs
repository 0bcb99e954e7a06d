/*
 * Handles one user's request to invite a set of contacts. For each contact except the owner's own,
 * it takes the contact's name from the owner's stored relation and registers the invite through
 * the contact search service. When that succeeds, it pushes a chat notice to contacts who are
 * already users and emails contacts of the test type. Each push goes to a personal chat room: one
 * the two users already share is reused, otherwise a new one is created with both users as joined
 * members. After the loop, recommendations are switched off for the emailed contacts, and if the
 * message names a group, one invite row per requested contact id is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.SearchServices;
using TORTELIO.Storage.Server.Services.SearchServices.Enitites;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class InviteContactsMessageHandler : IMessageHandler<InviteContactsExMessage>
    {
        private readonly ISearchContactsService _contactsService;
        private readonly IEmailBuilder _emailBuilder;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _mqService;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IContactRepository _contactRepository;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRecommendationRepository _recommendationRepository;
        private readonly IChatInviteRepository _chatInviteRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IChatRoomRepository _chatRoomRepository;

        public InviteContactsMessageHandler(ISearchContactsService contactsService, IEmailBuilder emailBuilder,
            IUserRepository userRepository, IRabbitMqService mqService, IChatUserRelationsRepository relationsRepository,
            IContactRepository contactRepository, ILocalLogger logger, IChatUserRecommendationRepository recommendationRepository
            , IChatInviteRepository chatInviteRepository, IChatMemberManager chatMemberManager
            , IChatRoomRepository chatRoomRepository)
        {
            _contactsService = contactsService;
            _emailBuilder = emailBuilder;
            _userRepository = userRepository;
            _mqService = mqService;
            _relationsRepository = relationsRepository;
            _contactRepository = contactRepository;
            _logger = logger;
            _recommendationRepository = recommendationRepository;
            _chatInviteRepository = chatInviteRepository;
            _chatMemberManager = chatMemberManager;
            _chatRoomRepository = chatRoomRepository;
        }

        /// <summary>
        /// True when the contact has no email or its external id contains '@', and it has no linked
        /// user id. For example, an empty email with no UserId gives true, while any contact with a
        /// UserId gives false.
        /// </summary>
        private bool IsBan(Contact contact)
        {
            var isBan = string.IsNullOrEmpty(contact.Email?.ToLower()) || contact.ExternalId.Contains("@");
            return isBan && !contact.UserId.HasValue;
        }

        public void Handle(InviteContactsExMessage message)
        {
            if (message == null)
                return;

            // A missing owner stops everything, including the group invites saved at the end.
            var ownerUser = _userRepository.Get(message.OwnerId);
            if (ownerUser == null)
                return;


            // Collects the ids of contacts that got invite emails. Only these reach SwitchOff, so
            // contacts that were only pushed or were skipped keep their recommendations.
            var invitedIds = new List<long>();

            //Получить связи владельца с приглашаемыми контактами.
            var dbRelations = _relationsRepository.Get(message.OwnerId)
                ?.Where(x => message.ContactIds.Any(c => c == x.ContactId))
                .ToList();

            // The owner's own contact id is dropped here, but the relation lookup above uses the
            // full list, which only supplies display names.
            var contactIds = message.ContactIds.Where(x => x != ownerUser.ContactId).ToList();
            var contacts = _contactRepository.Get(contactIds);
            // Maps contact id to registered user. If the lookup returns null, the map stays null
            // and every contact is treated as a non-user.
            var usersByContactId = _userRepository.GetByContactId(contactIds)?.ToDictionary(x => x.ContactId);

            foreach (var contactData in contacts)
            {
                //Установить имя контакту из связи.
                var relation = dbRelations?.FirstOrDefault(x => x.ContactId == contactData.Id);
                // The owner's name for the contact replaces the stored name, so it goes into the
                // invite request and the email-skip log line.
                if (relation != null)
                    contactData.FullName = relation.Name;

                var request = new InviteContactRequest()
                {
                    InviteContact = contactData?.MapShortContact(true),
                    OwnerContact = ownerUser.MapShortContact()
                };

                // Everything below runs only when the search service accepts the invite. A
                // rejected invite gets no push, no email and no recommendation change.
                if (contactData != null && _contactsService.InviteContact(request))
                {
                    var user = usersByContactId?.ContainsKey(contactData.Id) == true
                        ? usersByContactId[contactData.Id]
                        : null;

                    // The ban check comes after the invite was already registered with the search
                    // service, so a banned contact is logged and skipped only for the push and
                    // email.
                    if (IsBan(contactData))
                    {
                        _logger.Debug(string.Format("Mos.ru is blocked by testing. Email:<{0}> Subject: <{1}> ", contactData.Email, this));
                        continue;
                    }

                    //Отправка пуша о том, что нас пригласили в чат.
                    if (user != null)
                    {
                        // The personal room is resolved or created first so the push can carry its
                        // group uid.
                        var groupUid = GetPersonalGroup(user, ownerUser);
                        _chatMemberManager.SendChatPush(new SendChatPushRequest
                        {
                            Sender = ownerUser,
                            Setting = PushMessageSettings.InviteChatMember,
                            Users = new List<User>() { user },
                            GroupUid = groupUid
                        });
                    }

                    // Only contacts of type Test get emails. Any other type is logged as canceled
                    // and is not added to invitedIds.
                    if (contactData.Type != UserType.Test)
                        _logger.Info(string.Format("Canceled sending email to Name <{0}>, Id <{1}> because not a test contact",
                            contactData.FullName, contactData.Id));
                    else
                        SendEmail(user, contactData, ownerUser, invitedIds);

                }

            }
            // Runs once with every emailed contact id. If no one was emailed, the list is empty.
            _recommendationRepository.SwitchOff(message.OwnerId, invitedIds);

            //Сохранить приглашения в группу.
            SaveInviteToChat(message);
        }

        /// <summary>
        /// Sends one invite email per distinct address, drawn from the registered user's address
        /// plus the contact's own list, then records the contact as invited. Addresses that differ
        /// only in letter case count as one, and when inviteUser is null the list starts with a
        /// null entry.
        /// </summary>
        private void SendEmail(User inviteUser, Contact contactData, User ownerUser, List<long> invitedIds)
        {
            var lsit = new List<string>() { inviteUser?.Email };

            
                if (contactData.Emails != null)
                    lsit.AddRange(contactData.Emails);
            

            var emails = lsit.Distinct(StringComparer.CurrentCultureIgnoreCase);
            foreach (var email in emails)
            {
                var mqMessage = _emailBuilder.GetMessage(new GetMessageEntity
                {
                    Type = MessageSettingsTypeEnum.InviteInRangle,
                    Email = email,
                    Param = new object[] { ownerUser.Name }
                });
                // When the builder returns null, that address is skipped, but the contact is still
                // added to invitedIds.
                if (mqMessage != null)
                    _mqService.Send(mqMessage);
            }
            invitedIds.Add(contactData.Id);
        }



        //Персональный групповой чат.
        private string GetPersonalGroup(User inviteUser, User ownerUser)
        {
            // Both lookups ask only for Person rooms, for the invitee and then for the sender.
            var types = new List<string> { ChatRoomInfoTypesEnum.Person.ToString() };
            var inviteGroup = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest
            {
                UserId = inviteUser.Id,
                GroupType = types
            })?.Data;

            //Получаем группы пользователя, отправившего приглашение.
            var senderGroup = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest
            {
                UserId = ownerUser.Id,
                GroupType = types
            })?.Data;



            // Takes the first of the invitee's personal rooms whose group uid also appears among
            // the sender's, compared with ordinal equality. If the invitee has no rooms, the
            // result is null and a new room is made.
            var existsGroupUid = inviteGroup
                ?.FirstOrDefault(x => senderGroup.FastAny(y => string.Equals(y.GroupUid, x.GroupUid)))?.GroupUid;


            if (!string.IsNullOrEmpty(existsGroupUid)) return existsGroupUid;


            // A new uid is "person" followed by the 32 hex digits of a fresh GUID; the N format
            // has no dashes.
            var groupUid = $"person{Guid.NewGuid():N}";
            //Создать группу.
            var room = new ChatRoomInfo
            {
                GroupUid = groupUid,
                Type = ChatRoomInfoTypesEnum.Person,
                IsEnabled = true,
                OwnerId = ownerUser.Id,
                Created = DateTime.UtcNow,
                ChatSetting = ChatSettings.OnlyOperator
            };
            // The room is saved before members are added, with the owner as room owner.
            _chatRoomRepository.Save(room);

            //Добавить пользователей в группу.
            _chatMemberManager.Invite(new ChatMemberInvite
            {
                UserId = room.OwnerId,
                MemberUsers = new List<User>() { ownerUser, inviteUser },
                GroupUid = groupUid,
                IsCheckSettings = false,
                IsSendPush = false,
                State = ChatMemberStates.Join,
                CurrentUser = ownerUser,
                PushMessageSettingName = PushMessageSettings.NewGroup
            });

            // Both users were added directly as joined members with no settings check and no push,
            // because Handle sends its own InviteChatMember push to this uid.
            return groupUid;
        }


        //Сохранить приглашение в группу.
        private void SaveInviteToChat(InviteContactsExMessage exMessage)
        {
            // Invites are stored only when the message names a group. They cover every requested
            // contact id, including the owner's own and any contact skipped or rejected in Handle.
            if (string.IsNullOrEmpty(exMessage.GroupUid))
                return;

            var invites = exMessage.ContactIds.Select(x => new ChatInviteEntity
            {
                GroupUid = exMessage.GroupUid,
                ContactId = x,
                OwnerUserId = exMessage.OwnerId
            }).ToList();

            _chatInviteRepository.Save(invites);
        }
    }
}
