/*
 * Imports a user's address book: each entry is matched to a stored Contact by phone or email, or
 * created as an unregistered one, and a relation from the owner to that contact is saved. Handle
 * checks the message and the owner, then calls GetOrSaveContacts to get the resolved contacts. For
 * each contact it looks up any registered user behind it and works out the relation's state,
 * enabled flag and display name. A relation becomes Confirmed when that user already holds a live
 * relation to the owner's contact; those users are collected so their side and their
 * recommendations can be updated. Finally the owner is marked approved by contact list and a
 * recommendation search message is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Entities;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Carries one resolved entry from GetOrSaveContacts to Handle: the stored or newly created
    /// Contact, the import entry it came from (GetName reads its name), and that entry serialized
    /// to JSON, which is copied onto the saved relation.
    /// </summary>
    internal sealed class ImportcContactDataLocal
    {
        public Contact Contact { get; set; }
        public string Json { get; set; }
        public ImportContact Original { get; set; }
    }

    public sealed class ImportContactMessageHandler : IMessageHandler<ImportContactMessage>
    {
        private readonly IBusManager _busManager;
        private readonly IContactRepository _contactRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IChatUserManager _userManager;

        public ImportContactMessageHandler(
            IBusManager busManager,
            IContactRepository contactRepository,
            IUserRepository userRepository,
            IChatUserRecommendationRepository chatUserRecommendationRepository,
            ILocalLogger logger,
            IChatUserRelationsRepository relationsRepository,
            IChatUserManager userManager)
        {
            _busManager = busManager;
            _contactRepository = contactRepository;
            _userRepository = userRepository;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
            _logger = logger;
            _relationsRepository = relationsRepository;
            _userManager = userManager;
        }

        /// <summary>
        /// Returns early, without error, when UserId is missing, no contacts are sent or the owner
        /// is not found; it throws only when the owner has no contact of their own.
        /// </summary>
        public void Handle(ImportContactMessage message)
        {
            if (message.UserId == null)
            {
                _logger.Info("Не передано для UserId");
                return;
            }

            if (!message.Contacts.FastAny())
            {
                _logger.Info($"Контактов не передано для UserId:{message.UserId}");
                return;
            }

            _logger.Info($"Передано {message.Contacts.Count} контактов для UserId:{message.UserId}");

            var ownerUser = _userRepository.Get(message.UserId.Value);
            if (ownerUser == null)
            {
                _logger.Info($"Пользователь не найден: <{message.UserId}>");
                return;
            }

            // Проверяем и добавляем по телефону/email.
            var findOrSaveContacts = GetOrSaveContacts(message, ownerUser);

            // needUpdatedFriends collects the ids of users whose own relation makes the new one
            // mutual; relations collects the rows that are saved in one batch after the loop.
            var ownerId = message.UserId.Value;
            var needUpdatedFriends = new List<long>();

            var relations = new List<ChatUserRelation>();
            // The owner's existing relations; any contact already in them is not imported again.
            var userRelations = _relationsRepository.Get(ownerUser.Id);
            // Every relation state is listed, so every existing relation of another user to the
            // owner's contact is loaded; Blocked or Deleted ones do not count towards mutuality.
            var states = new List<ChatUserRelationState>
            {
                ChatUserRelationState.New,
                ChatUserRelationState.UnknownNotAdded,
                ChatUserRelationState.Blocked,
                ChatUserRelationState.Rejected,
                ChatUserRelationState.Deleted,
                ChatUserRelationState.Disabled,
                ChatUserRelationState.Confirmed
            };

            // The owner's own contact id is needed to find other users' relations that point at
            // the owner.
            if (ownerUser.ContactId == null)
            {
                throw new InvalidDataException($"user id {ownerUser.Id} does not contains contact");
            }

            // Loaded once before the loop, so each contact's mutuality check is an in-memory
            // search rather than a repository call.
            var additionalUserRelations =
                _relationsRepository.GetByContact(ownerUser.ContactId.Value, states);

            _logger.Info($"найден у других пользователей {additionalUserRelations.Count}");
            foreach (var item in findOrSaveContacts)
            {
                // An entry is skipped when the owner already has a relation to this contact, or
                // when an earlier entry of this same import resolved to the same contact, e.g. two
                // address-book entries sharing one phone number; this keeps one relation per owner
                // and contact.
                var contactData = item.Contact;
                //Ищем и добавляем связи, строим график дружбы.
                if (userRelations.FastAny(x => x.ContactId == contactData.Id) ||
                    relations.Any(x => x.ContactId == contactData.Id))
                {
                    continue;
                }

                // The registered user behind the contact is found by contact id first, then by the
                // contact's login; targetUserId stays null for an unregistered contact, which then
                // stays New and adds nothing to needUpdatedFriends.
                var targetOwnerId = _userRepository.GetByContactId(contactData.Id) ??
                                    _userRepository.Get(contactData.Login);

                var targetUserId = targetOwnerId?.Id;
                var innerState = ChatUserRelationState.New;

                // Example: owner A imports B's phone; if B already saved a relation to A's contact
                // in state New, the relation from A to B is created Confirmed and B's id is kept
                // for the update below.
                if (IsUserInRelations(targetUserId, additionalUserRelations, ownerUser))
                {
                    innerState = ChatUserRelationState.Confirmed;
                    needUpdatedFriends.Add(targetUserId.Value);
                }

                var isEnabled = IsEnabled(targetOwnerId, contactData);
                var name = GetName(item, contactData);

                _logger.Info(
                    $"Контакт найден {contactData.FullName}->{name}  Id:{contactData.Id};State:{innerState}");
                // UserId is null for a contact with no registered user; the entry's JSON is kept
                // alongside the chosen display name.
                relations.Add(new ChatUserRelation
                {
                    ContactId = contactData.Id, Enable = isEnabled, Name = name, OwnerId = ownerId,
                    UserId = targetUserId, Json = item.Json,
                    State = innerState
                });
            }

            // Relations are saved together only after every entry is processed, so an exception
            // inside the loop saves none of them.
            _relationsRepository.Save(relations);

            if (needUpdatedFriends.FastAny())
            {
                // Runs only when at least one mutual pair was found; UpdateState gets the matched
                // user ids together with the owner's contact and Confirmed, and SwitchOffByUser
                // gets the owner with the same ids.
                _relationsRepository.UpdateState(needUpdatedFriends, ownerUser.ContactId.Value,
                    ChatUserRelationState.Confirmed);
                _chatUserRecommendationRepository.SwitchOffByUser(ownerUser.Id, needUpdatedFriends);
            }

            // Both calls run even when every entry was skipped and the saved list is empty.
            _userManager.SetApprovedByContactList(ownerUser);

            _busManager.Publish(new TryFindUserRecommendationMessage {UserId = ownerId});
        }

        /// <summary>
        /// True only when a user id exists and that user owns a relation pointing at the owner's
        /// contact that is neither Blocked nor Deleted.
        /// </summary>
        private static bool IsUserInRelations(long? userId, List<ChatUserRelation> userRelations,
            User ownerUser)
        {
            // States such as Rejected or Disabled still count as mutual here.
            return userId.HasValue && userRelations.FastAny(x =>
                    x.ContactId == ownerUser.ContactId && x.OwnerId == userId &&
                    x.State != ChatUserRelationState.Blocked && x.State != ChatUserRelationState.Deleted)
                ;
        }

        /// <summary>
        /// The display name falls back in order: the import entry's name, the contact's phone
        /// number, its login, then its email; it is null or empty only when all four are.
        /// </summary>
        private static string GetName(ImportcContactDataLocal tuple, Contact contactData)
        {
            var name = tuple.Original.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = contactData.PhoneNumber;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = contactData.Login;
            }

            if (string.IsNullOrEmpty(name))
            {
                name = contactData.Email;
            }

            return name;
        }

        /// <summary>
        /// Turns each import entry into a stored Contact, in message order. The lookup key is the
        /// entry's Login, else the first mobile entry's value, else a normalized plain phone entry,
        /// else the raw phone value, else the entry's email, and a key that looks like a phone is
        /// normalized. Entries with no key, or that resolve to the owner's own contact, are left
        /// out, so the result can be shorter than the input.
        /// </summary>
        private List<ImportcContactDataLocal> GetOrSaveContacts(ImportContactMessage message, User ownerUser)
        {
            var items = new List<ImportcContactDataLocal>(message.Contacts.Count);
            foreach (var contact in message.Contacts)
            {
                _logger.Info("Обработка " + contact.Name);
                var login = contact.Login;
                var phoneInfo = contact?.Contacts
                    ?.FirstOrDefault(x => x.Type == ContactTypeConsts.MobilePhone);
                // The plain phone entry is tried only when there is neither a mobile entry nor a
                // login; phoneInfo keeps whichever phone entry was picked, because
                // CreateNewContact uses it for the new contact's PhoneNumber.
                if (phoneInfo == null && string.IsNullOrWhiteSpace(login))
                {
                    phoneInfo = contact?.Contacts?.FirstOrDefault(x => x.Type == ContactTypeConsts.Phone);
                    login = phoneInfo?.Value.NormalizePhone();
                }

                if (string.IsNullOrWhiteSpace(login))
                {
                    login = phoneInfo?.Value;
                }

                if (string.IsNullOrWhiteSpace(login))
                {
                    login = contact.Email;
                }

                // Normalizing here makes the phone lookup below use the same form that
                // CreateNewContact stores as Login.
                if (login.IsPhone())
                {
                    login = login.NormalizePhone();
                }

                if (string.IsNullOrWhiteSpace(login))
                {
                    _logger.Info("Ignore empty phone and email. Name:" + contact.Name + ";Json:" +
                                 JsonConvert.SerializeObject(contact));
                    continue;
                }

                // The key is looked up as a phone first; only when that finds nothing is the
                // entry's own Email tried, even when the key itself came from that email.
                var contactData = _contactRepository.GetByPhone(login) ??
                                  _contactRepository.GetByEmail(contact.Email);

                // The owner's own number or email in their address book yields no relation to
                // themselves.
                if (contactData != null && contactData.Id == ownerUser.ContactId)
                {
                    continue;
                }

                if (contactData == null)
                {
                    // A new contact is saved at once, one at a time, before the next entry's
                    // lookup runs.
                    contactData = CreateNewContact(message.UserId, contact, login, phoneInfo);
                    _contactRepository.Save(new List<Contact> {contactData});
                }
                else
                {
                    _logger.Info($"Контакт найден {contact.Name} {contactData.Id}");
                }

                var item = new ImportcContactDataLocal
                {
                    Contact = contactData,
                    Json = JsonConvert.SerializeObject(contact),
                    Original = contact
                };

                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// A contact with a registered user is always enabled; otherwise it is enabled when its
        /// main phone number or any number in PhoneNumbers passes IsValidPhoneNumber.
        /// </summary>
        private bool IsEnabled(User user, Contact contactData)
        {
            var result = user != null;
            if (!result)
            {
                result = IsValidPhoneNumber(contactData.PhoneNumber) ||
                         contactData.PhoneNumbers.Any(x => IsValidPhoneNumber(x.PhoneNumber));
            }

            return result;
        }

        /// <summary>
        /// Builds an unregistered contact without saving it. ExternalId joins the importing user's
        /// id and the entry's external id, e.g. user 42 and entry "abc" give "42_abc". Only the
        /// first image is kept, and a blank name falls back to the login key.
        /// </summary>
        private static Contact CreateNewContact(long? userId, ImportContact contact, string login,
            ContactMetaInfo contactMetaInfo)
        {
            var contactData = new Contact
            {
                Email = contact.Email,
                ExternalId = $"{userId}_{contact.ExternalId}",
                FullName = contact.Name,
                Type = UserType.NotRegistered,
                ImageBase64 = contact.Images?.FirstOrDefault()?.Base64,
                Login = login,
                PhoneNumber = contactMetaInfo != null ? contactMetaInfo.Value.NormalizePhone() : null,
                ImportedByUserId = userId
            };

            if (string.IsNullOrWhiteSpace(contactData.FullName))
            {
                contactData.FullName = login;
            }

            var phoneNumbers = new List<string>();
            var emails = new List<string>();
            SetEmalsAndPhones(contact, phoneNumbers, emails, contactData);
            SetBirthDay(contact, contactData);
            return contactData;
        }

        /// <summary>
        /// Every non-blank value of a phone type (mobile, phone, local, work) is normalized and
        /// added to PhoneNumbers with its type; an email value is kept as given, but only when
        /// ParseEmail returns something. The collected emails are merged into any existing Emails
        /// without duplicates.
        /// </summary>
        private static void SetEmalsAndPhones(ImportContact contact, List<string> phoneNumbers, List<string> emails,
            Contact contactData)
        {
            if (contact?.Contacts != null)
            {
                contactData.PhoneNumbers = new List<ContactPhoneEntity>(2);
                foreach (var c in contact?.Contacts)
                {
                    if (!string.IsNullOrWhiteSpace(c.Value))
                    {
                        if (c.Type == ContactTypeConsts.MobilePhone || c.Type == ContactTypeConsts.Phone ||
                            c.Type == ContactTypeConsts.LocalPhone ||
                            c.Type == ContactTypeConsts.WorkPhone)
                        {
                            var normalizePhone = c.Value.NormalizePhone();
                            if (!string.IsNullOrWhiteSpace(normalizePhone))
                            {
                                var phoneType = GetPhoneType(c);
                                contactData.PhoneNumbers.Add(new ContactPhoneEntity
                                    {PhoneNumber = normalizePhone, PhoneType = phoneType});
                                phoneNumbers.Add(normalizePhone);
                            }
                        }
                        else if (c.Type == ContactTypeConsts.Email)
                        {
                            var parseEmail = c.Value.ParseEmail();
                            if (!string.IsNullOrEmpty(parseEmail))
                            {
                                emails.Add(c.Value);
                            }
                        }
                    }
                }
            }

            if (contactData.Emails == null)
            {
                contactData.Emails = emails;
            }
            else
            {
                contactData.Emails = contactData.Emails.Union(emails).Distinct().ToList();
            }
        }

        /// <summary>
        /// Work and local phones map to Work and mobile to Mobile; every other type, including a
        /// plain phone, stays Unknown.
        /// </summary>
        private static ContactPhoneTypeEnum GetPhoneType(ContactMetaInfo c)
        {
            var phoneType = ContactPhoneTypeEnum.Unknown;
            if (c.Type == ContactTypeConsts.WorkPhone)
            {
                phoneType = ContactPhoneTypeEnum.Work;
            }

            if (c.Type == ContactTypeConsts.MobilePhone)
            {
                phoneType = ContactPhoneTypeEnum.Mobile;
            }

            if (c.Type == ContactTypeConsts.LocalPhone)
            {
                phoneType = ContactPhoneTypeEnum.Work;
            }

            return phoneType;
        }

        /// <summary>
        /// A birth date is set only when both day and month are given. A zero month or day becomes
        /// 1, and a missing or zero year becomes 1901; the day is clamped to the month's length,
        /// e.g. day 31, month 2 and no year give 28 February 1901.
        /// </summary>
        private static void SetBirthDay(ImportContact contact, Contact contactData)
        {
            if (contact.BirthDay != null && contact.BirthMounth != null)
            {
                var mounth = contact.BirthMounth == 0 ? 1 : contact.BirthMounth.Value;
                var day = contact.BirthDay == 0 ? 1 : contact.BirthDay.Value;
                var year = contact.BirthYear == null ? 1901 : contact.BirthYear.Value;
                if (year == 0)
                {
                    year = 1901;
                }

                contactData.BirthDate = new DateTime(year, mounth, Math.Min(day, DateTime.DaysInMonth(year, mounth)));
            }

            if (contactData.BirthDate.HasValue)
            {
                var year = contactData.BirthDate?.Year ?? 0;
                // Years before 1900 are moved forward by whole centuries, e.g. 1850: 1850 is not
                // at most 50, so 1900 − 1800 = 100 years are added, giving 1950.
                if (year < 1900)
                {
                    contactData.BirthDate = year <= year % 100
                        ? contactData.BirthDate = contactData.BirthDate.Value.AddYears(
                            2000 - Math.Abs(year / 100) * 100)
                        : contactData.BirthDate.Value.AddYears(1900 - Math.Abs(year / 100) * 100);
                }

                if (year > DateTime.Now.Year)
                {
                    contactData.BirthDate = null;
                }
            }
        }


        /// <summary>
        /// A number counts as valid when it has at least six characters and does not start with
        /// "7800"; null or empty is invalid.
        /// </summary>
        private bool IsValidPhoneNumber(string phone)
        {
            return !string.IsNullOrEmpty(phone) && phone.Length >= 6 && !phone.StartsWith("7800");
        }
    }
}
