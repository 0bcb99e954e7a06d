/*
 * Maps stored contact, user, relation and recommendation records into the short and detailed
 * contact views sent to clients, and classifies phone numbers. Each mapper copies fields and then
 * applies per-case rules: rooms get read-only access and lose personal names, phones, email and
 * images; users without profile access get only a short name; blank fields can be filled from the
 * contact's JSON payload. The JSON payload is read as ContactAdditional in both
 * MapContactDetails(Contact) and MapShort, so both depend on the same stored shape. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Common.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl
{
    public static class UserExtensions
    {
        /// <summary>
        /// Builds the detailed view in three passes, each of which may overwrite the one before: a
        /// plain copy, then room clearing, then filling blank fields from JSON. For example,
        /// PhoneNumbers holding Cell "A" and Work "B" plus PhoneNumber "C" gives MobilePhone [A, C]
        /// and WorkPhone [B].
        /// </summary>
        public static ContactDetails MapContactDetails(this Contact contact)
        {
            // Only Cell-typed entries become mobile numbers; with no PhoneNumbers list an empty
            // list is used, so the single PhoneNumber can still be added below.
            var phoneNumbers = contact.PhoneNumbers?
                .Where(x => x.PhoneType is ContactPhoneTypeEnum.Cell)
                .Select(x => x.PhoneNumber)
                .ToList()
                ?? new System.Collections.Generic.List<string>(1);

            // Stays a deferred query over PhoneNumbers, and is null when PhoneNumbers is null.
            var workPhone = contact
                            .PhoneNumbers?
                            .Where(x => x.PhoneType == ContactPhoneTypeEnum.Work)
                            .Select(x => x.PhoneNumber);

            // The top-level number is always counted as mobile and goes after the Cell entries.
            if (!string.IsNullOrEmpty(contact.PhoneNumber))
                phoneNumbers.Add(contact.PhoneNumber);

            // Comment takes priority over Notes for About, and only rooms get ReadOnlyAccess;
            // every other type is Forbidden.
            var details = new ContactDetails
                          {
                              FullName = contact.GetFullName(),
                              Id = contact.Id,
                              Type = contact.Type,
                              UserId = contact.UserId,
                              FirstName = contact.FirstName,
                              Surname = contact.Surname,
                              MiddleName = contact.MiddleName,
                              Jid = contact.Jid,
                              About = contact.Comment ?? contact.Notes,
                              BirthDate = contact.BirthDate,
                              Address = contact.Address,
                              MobilePhone = phoneNumbers,
                              Email = contact.Email,
                              WorkPhone = workPhone,
                              City = contact.City,
                              Department = contact.Department,
                              Company = contact.Company,
                              HasAvatar = contact.ImageId.HasValue,
                              AccessType = contact.Type == UserType.Room
                                  ? AccessTypes.ReadOnlyAccess
                                  : AccessTypes.Forbidden
                          };

            // FirstName is cleared and then set again at the end, so a room's only name part is
            // its short name.
            if (contact.Type == UserType.Room) {
                // Для доступов к роомам нужно убрать ФИО, но обязательно описание (name)
                // в поле about. Иначе это будет считаться как не заполненность
                details.FirstName = string.Empty;
                details.Surname = string.Empty;
                details.MiddleName = string.Empty;
                details.LocalPhone = string.Empty;
                details.MobilePhone = new System.Collections.Generic.List<string>(0);
                details.WorkPhone = new System.Collections.Generic.List<string>(0);
                details.FirstName = contact.GetShortName();
            }
            
            // Malformed JSON makes JsonConvert throw out of this method; a JSON literal null gives
            // a null result, which the next check skips.
            if (!string.IsNullOrWhiteSpace(contact.Json)) {
                var additional = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
                if (additional != null) {
                    // Only fields the earlier passes left null or whitespace are filled, so values
                    // from the contact record win over the JSON.
                    if (string.IsNullOrWhiteSpace(details.Position))
                        details.Position = additional.Position;

                    if (string.IsNullOrWhiteSpace(details.Department))
                        details.Department = additional.Department?.Name;

                    if (string.IsNullOrWhiteSpace(details.Company))
                        details.Company = additional.Company;

                    if (string.IsNullOrWhiteSpace(details.City))
                        details.City = additional.City?.Name;
                    
                    // The additional number becomes both the only work phone and, if empty, the
                    // local phone. This runs after room clearing, so a room whose JSON carries an
                    // additional number gets it back here whenever FastAny reports the cleared
                    // work list as empty.
                    if (!details.WorkPhone.FastAny() && !string.IsNullOrWhiteSpace(additional.AdditionalPhoneNumber)) {
                        if (string.IsNullOrWhiteSpace(details.LocalPhone))
                            details.LocalPhone = additional.AdditionalPhoneNumber;

                        details.WorkPhone = new System.Collections.Generic.List<string> { additional.AdditionalPhoneNumber };
                    }
                }
            }

            return details;
        }

        /// <summary>
        /// Uses 0 as the Id when the user has no ContactId.
        /// </summary>
        public static ShortContact MapShortContact(this User contact)
            => new ShortContact
               {
                   Name = contact.Name,
                   Id = contact.ContactId ?? default(long),
                   UserId = contact.Id,
                   Jid = contact.Jid,
                   Type = contact.Type
               };

        /// <summary>
        /// Name falls back to Login when FullName is null. AccessType is always Forbidden here.
        /// Rooms and callers without profile access get the same reduced view: the short name only,
        /// with Email, Position and ImageBase64 cleared. Only with access are the separate name
        /// parts added.
        /// </summary>
        public static ShortContact MapShortContact(this Contact contact, bool canAccessProfile)
        {
            var name = contact.FullName ?? contact.Login;
            var shortContact = new ShortContact
                               {
                                   Email = contact.Email,
                                   Name = name,
                                   Id = contact.Id,
                                   UserId = contact.UserId,
                                   Jid = contact.Jid,
                                   Address = contact.Address,
                                   Type = contact.Type,
                                   AccessType = AccessTypes.Forbidden,
                                   ImageBase64 = contact.ImageBase64,
                                   HasAvatar = contact.HasAvatar
                               };

            if (contact.Type == UserType.Room) {
                // Для доступов к роомам нужно убрать ФИО, но обязательно описание (name)
                // в поле about. Иначе это будет считаться как не заполненность
                shortContact.Email = null;
                shortContact.Name = contact?.GetShortName();
                shortContact.Position = null;
                shortContact.ImageBase64 = null;
            }
            else if (canAccessProfile) {
                shortContact.FirstName = contact.FirstName;
                shortContact.Surname = contact.Surname;
                shortContact.MiddleName = contact.MiddleName;
            }
            else { // user exists
                shortContact.Email = null;
                shortContact.Name = contact?.GetShortName();
                shortContact.Position = null;
                shortContact.ImageBase64 = null;
            }
            return shortContact;
        }

        /// <summary>
        /// Same rules as the Contact overload, except that the name falls back to Email instead of
        /// Login.
        /// </summary>
        public static ShortContact MapShortContact(this ContactDetails contact, bool canAccessProfile)
        {
            var name = contact.FullName ?? contact.Email;
            var shortContact = new ShortContact
                               {
                                   Email = contact.Email,
                                   Name = name,
                                   Id = contact.Id,
                                   UserId = contact.UserId,
                                   Jid = contact.Jid,
                                   Address = contact.Address,
                                   Type = contact.Type,
                                   AccessType = AccessTypes.Forbidden,
                                   ImageBase64 = contact.ImageBase64,
                                   HasAvatar = contact.HasAvatar
                               };

            if (contact.Type == UserType.Room) {
                // Для доступов к роомам нужно убрать ФИО, но обязательно описание (name)
                // в поле about. Иначе это будет считаться как не заполненность
                shortContact.Email = null;
                shortContact.Name = contact?.GetShortName();
                shortContact.Position = null;
                shortContact.ImageBase64 = null;
            }
            else if (canAccessProfile) {
                shortContact.FirstName = contact.FirstName;
                shortContact.Surname = contact.Surname;
                shortContact.MiddleName = contact.MiddleName;
            }
            else { // user exists
                shortContact.Email = null;
                shortContact.Name = contact?.GetShortName();
                shortContact.Position = null;
                shortContact.ImageBase64 = null;
            }

            return shortContact;
        }

        /// <summary>
        /// On and Archive are both reported as OffApproved; any other state is passed through as
        /// its integer value. Without a user the type defaults to Civilian, and access is always
        /// Forbidden.
        /// </summary>
        public static ShortContact MapUserRelation(this ChatUserRelation contact, User user)
        {
            return new ShortContact
            {
                Name = contact.Name,
                UserId = contact.UserId,
                Id = contact.ContactId,
                Jid = contact.Jid,
                Position = contact.Position,
                Company = contact.Company,
                State = (int)(contact.State == ChatUserRelationState.On || contact.State == ChatUserRelationState.Archive
                    ? ChatUserRelationState.OffApproved
                    : contact.State),
                StateDate = contact.Timestamp,
                HoldTo = contact.HoldTo,
                Type = user?.Type ?? UserType.Civilian,
                AccessType = AccessTypes.Forbidden
            };
        }

        /// <summary>
        ///     Маппинг рекомендаций
        /// </summary>
        public static ShortContactRecommended MapDalsaNiaUserRecommendation(this ChatUserRecommendation src)
        {
            // Company recommendations carry the fuller set: Email, Department, BirthDate and
            // PhoneNumbers on top of the fields every recommendation gets.
            if (src.RecommendationType == (int)ChatUserRecommendationType.Company) {
                return new ShortContactRecommended
                {
                    Id = src.ContactId,
                    UserId = src.UserId,
                    Jid = src.Jid,
                    Type = (UserType) src.Type,
                    AccessType = src.AccessType ?? AccessTypes.Forbidden,
                    IsRecommend = true,
                    RecommendationType = src.RecommendationType,
                    Name = src.Name,
                    Position = src.Position,
                    Company = src.Company,
                    Email = src.Email,
                    Department = src.Department,
                    BirthDate = src.BirthDate,
                    PhoneNumbers = src.PhoneNumbers
                };
            }

            // Every other recommendation type gets identity, type, access, name, position and
            // company only.
            return new ShortContactRecommended
                   {
                       UserId = src.UserId,
                       Id = src.ContactId,
                       Jid = src.Jid,
                       IsRecommend = true,
                       Type = (UserType) src.Type,
                       AccessType = src.AccessType ?? AccessTypes.Forbidden,
                       RecommendationType = src.RecommendationType,
                       Name = src.Name,
                       Position = src.Position,
                       Company = src.Company
                   };
        }

        /// <summary>
        /// Unlike the mapping above, Company recommendations add nothing beyond the shared fields
        /// here, and other types also leave out Position.
        /// </summary>
        public static ShortContactRecommended MapDefaultUserRecommendation(this ChatUserRecommendation src)
        {
            if (src.RecommendationType == (int)ChatUserRecommendationType.Company) {
                return new ShortContactRecommended
                       {
                           UserId = src.UserId,
                           Id = src.ContactId,
                           Jid = src.Jid,
                           Type = (UserType) src.Type,
                           AccessType = src.AccessType ?? AccessTypes.Forbidden,
                           RecommendationType = src.RecommendationType,
                           IsRecommend = true,
                           Name = src.Name,
                           Position = src.Position,
                           Company = src.Company
                       };
            }

            return new ShortContactRecommended
                   {
                       UserId = src.UserId,
                       Id = src.ContactId,
                       Jid = src.Jid,
                       IsRecommend = true,
                       Type = (UserType) src.Type,
                       AccessType = src.AccessType ?? AccessTypes.Forbidden,
                       RecommendationType = src.RecommendationType,
                       Name = src.Name,
                       Company = src.Company
                   };
        }

        /// <summary>
        /// Order decides the result: an exact match with basePhone wins first, then Work, then
        /// Cell. basePhone is compared as passed and is not normalized here, so the caller must
        /// pass it already normalized for a match. A normalized result of 9 characters is Work, as
        /// is any result starting with one of the two listed prefixes. An 11-character result with
        /// neither prefix is Cell.
        /// </summary>
        public static ContactPhoneTypeEnum GetPhoneType(this string phone, string basePhone)
        {
            var normalizePhone = phone?.NormalizePhone();
            if (string.Equals(basePhone, normalizePhone))
                return ContactPhoneTypeEnum.Local;

            if (string.IsNullOrEmpty(normalizePhone) ||
                normalizePhone.Length < 10 ||
                normalizePhone.StartsWith("7495") ||
                normalizePhone.StartsWith("7499"))
            {
                return ContactPhoneTypeEnum.Work;
            }
            
            return ContactPhoneTypeEnum.Cell;
        }

        /// <summary>
        /// ConvertUserInfoToUserProfile
        /// </summary>
        public static ContactDetails MapContactDetails(this TORTELIO.Storage.Server.Contracts.Models.User contact)
            => new ContactDetails
               {
                   FullName = contact.Name,
                   Id = contact.Id,
                   Type = contact.Type,
                   UserId = contact.Id,
                   Email = contact.Email,
                   Jid = contact.Jid
               };

        /// <summary>
        /// Copies account fields first and adds profile fields only when the user has a Contact.
        /// The customer is attached only when its Id equals the user's CustomerId. The avatar URL
        /// is built only when HasAvatar is set.
        /// </summary>
        public static ChatUserShort MapShort(this User user,
                                             System.Collections.Generic.IEnumerable<NotApproved> notApproved,
                                             Customer customer = null)
        {
            var chatUser = new ChatUserShort
                           {
                               Id = user.Id,
                               Jid = user.Jid,
                               Login = user.Login,
                               Name = user.Contact.GetFullName(),
                               Email = user.Email,
                               NotApproved = notApproved,
                               ContactId = user.ContactId,
                               Type = (int) user.Type,
                               Status = user.Status,
                               Roles = user.Roles,
                               HasAvatar = user.HasAvatar,
                               Avatar = user.HasAvatar ? UrlsHelper.GetAvatarUrl(user.Id) : null
                           };
            var contact = user.Contact;
            if (contact != null) {
                chatUser.Surname = contact.Surname;
                chatUser.MiddleName = contact.MiddleName;
                chatUser.FirstName = contact.FirstName;
                chatUser.BirthDate = contact.BirthDate;
                chatUser.PhoneNumber = contact.PhoneNumber;
                // About comes from Notes only, unlike MapContactDetails, which prefers Comment.
                chatUser.About = contact.Notes;

                if (user.CustomerId == customer?.Id)
                    chatUser.Customer = customer;

                // The JSON fields overwrite the group, department, position, company, interests,
                // city and profile without checking for blanks.
                if (!string.IsNullOrEmpty(contact.Json)) {
                    var ci = JsonConvert.DeserializeObject<ContactAdditional>(contact.Json);
                    chatUser.Group = ci.Group;
                    chatUser.Department = ci.Department;
                    chatUser.Position = ci.Position;
                    chatUser.Company = ci.Company;
                    chatUser.Interests = ci.UserInterests;
                    chatUser.City = ci.City;
                    chatUser.Profile = ci.Profile;
                }
            }

            return chatUser;
        }
    }
}
