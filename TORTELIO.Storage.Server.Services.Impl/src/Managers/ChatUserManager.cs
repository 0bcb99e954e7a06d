/*
 * Handles profile edits and the confirmation-by-link flows for users. Each flow stores a confirm
 * request through AddRequest (a random code, its key type, a value and a one-day expiry), then
 * mails or texts a link carrying that code. TakeRequest later fetches and deletes the request by
 * code, so a link works only once. SetEmail and ConfirmPassword then act on the request's user.
 * UpdateProfile writes most changes directly and routes only a new e-mail address through
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Users;
using SendEmailMessage = TORTELIO.Storage.Server.Contracts.Messages.SendEmailMessage;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Profile changes of users and the confirmations they need. A new e-mail address is taken on
    /// only when the link sent to it ("Email" request) is opened; the old address gets a link that
    /// undoes the change ("UndoChangeEmail"). A forgotten password ("ResetPasword" request) is
    /// replaced by a generated one that is sent to the user. Links live one day; mails and SMS go
    /// through the bus.
    /// </summary>
    public class ChatUserManager : IChatUserManager
    {
        /// <summary>
        /// Expiry is set in UTC by AddRequest and checked against UTC in TakeRequest.
        /// </summary>
        private static readonly TimeSpan LinkLifetime = TimeSpan.FromDays(1);

        private readonly IUserRepository _userRepository;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly IPasswordService _passwordService;
        private readonly IUserService _userService;
        private readonly IRabbitMqService _mqService;

        public ChatUserManager(IUserRepository userRepository, IAccessTokenRepository accessTokenRepository,
            IConfirmRequestsRepository confirmRequestsRepository, IPasswordService passwordService, IUserService userService,
            IRabbitMqService mqService)
        {
            _userRepository = userRepository;
            _accessTokenRepository = accessTokenRepository;
            _confirmRequestsRepository = confirmRequestsRepository;
            _passwordService = passwordService;
            _userService = userService;
            _mqService = mqService;
        }

        /// <summary>
        /// False when the old password does not match (IsCheckPassword) or the login belongs to
        /// another user. A changed e-mail address waits for its confirmation.
        /// </summary>
        public bool UpdateProfile(UpdateProfileData request)
        {
            var profile = request?.NewProfile;
            // The user is reloaded from the repository, so the caller's User object is used only
            // for its Id.
            var user = request?.User == null ? null : _userRepository.Get(request.User.Id);
            if (profile == null || user == null)
                return false;

            // A user without a contact gets a new one built from the login. Its ExternalId then
            // serves as the hash argument below.
            var contact = user.Contact ?? new Contact { Login = user.Login, ExternalId = user.Login };
            if (!string.IsNullOrEmpty(profile.NewPassword))
            {
                // The old password is hashed with the same second argument and compared with the
                // stored hash. Both false returns come before any save, so a refused request
                // changes nothing.
                if (request.IsCheckPassword && user.PasswordHash != _passwordService.GetHash(profile.OldPassword, contact.ExternalId))
                    return false;
                user.PasswordHash = _passwordService.GetHash(profile.NewPassword, contact.ExternalId);
            }

            if (!string.IsNullOrEmpty(profile.Login) && profile.Login != user.Login)
            {
                // The login change is refused when any user already holds the new login.
                if (_userRepository.Get(profile.Login) != null)
                    return false;
                user.Login = profile.Login;
            }

            // A null field keeps the stored value, while an empty string replaces it.
            contact.FirstName = profile.FirstName ?? contact.FirstName;
            contact.Surname = profile.Surname ?? contact.Surname;
            contact.MiddleName = profile.MiddleName ?? contact.MiddleName;
            contact.BirthDate = profile.BirthDate ?? contact.BirthDate;
            // The phone is normalized before it is stored; a null phone keeps the old one.
            contact.PhoneNumber = profile.PhoneNumber?.NormalizePhone() ?? contact.PhoneNumber;
            contact.Notes = profile.About ?? contact.Notes;
            contact.Address = profile.Address ?? contact.Address;
            contact.Company = profile.Company ?? contact.Company;

            // The extra fields are read from the contact's Json, merged and written back, so
            // fields this method does not set survive.
            var additional = (string.IsNullOrEmpty(contact.Json) ? null : JsonConvert.DeserializeObject<ContactAdditional>(contact.Json)) ?? new ContactAdditional();
            additional.Profile = profile.Profile ?? additional.Profile;
            additional.PostIndex = profile.PostIndex ?? additional.PostIndex;
            additional.Country = profile.Country ?? additional.Country;
            additional.AdditionalPhoneNumber = profile.AdditionalPhoneNumber ?? additional.AdditionalPhoneNumber;
            additional.Position = profile.Position ?? additional.Position;
            // Gender is taken as sent, unlike the fields above, so a request without it writes its
            // default value over the stored one.
            additional.Gender = profile.Gender;
            contact.Json = JsonConvert.SerializeObject(additional);

            contact.FullName = contact.GetFullName();
            // The name is built from the contact parts. When that gives nothing, the profile's
            // Name is used, and failing that the old name is kept.
            user.Name = string.IsNullOrEmpty(contact.FullName) ? profile.Name ?? user.Name : contact.FullName;
            user.Gender = profile.Gender;
            // A default Status leaves the stored status unchanged.
            if (profile.Status != default)
                user.Status = profile.Status;

            // The contact is saved first so that user.ContactId receives its id before the user is
            // updated.
            user.Contact = _userService.Save(new List<Contact> { contact }).First();
            user.ContactId = user.Contact.Id;
            _userService.Update(user);

            // ChangeEmail runs after the saves. If it throws for an invalid or taken address, the
            // other profile changes stay stored.
            if (!string.IsNullOrEmpty(profile.Email) && !string.Equals(profile.Email, contact.Email, StringComparison.OrdinalIgnoreCase))
            {
                ChangeEmail(new ChangeEmailEntity
                {
                    UserId = user.Id,
                    OldEmail = contact.Email,
                    NewEmail = profile.Email,
                    UrlServerName = request.UrlServerName,
                    Type = (int)user.Type,
                    CheckConfirmRequests = true
                });
            }

            // A non-null AdditionalEmail replaces the stored one; an empty string clears it.
            if (profile.AdditionalEmail != null)
                ChangeAdditionalEmail(profile.AdditionalEmail, user);

            return true;
        }

        public string ConfirmEmail(string code, string serverUrl)
        {
            return ConfirmEmailByForm(code, serverUrl)
                ? Page("Адрес электронной почты подтверждён")
                : Page("Ссылка недействительна или устарела");
        }

        public bool ConfirmEmailByForm(string code, string serverUrl)
        {
            return SetEmail(TakeRequest(ConfirmRequestKeyEnum.Email, code));
        }

        /// <summary>
        /// An address another user holds is refused with 409 unless SkipCheckExists; with
        /// CheckConfirmRequests an address already waiting for its confirmation is not sent again.
        /// </summary>
        public void ChangeEmail(ChangeEmailEntity changeEmail)
        {
            // The address is trimmed and lowercased around ParseEmail, and a null or empty result
            // is rejected as invalid.
            var email = changeEmail.NewEmail?.Trim().ParseEmail()?.ToLowerInvariant();
            if (string.IsNullOrEmpty(email))
                throw new ApiException(ApiStatusCode.BadRequest, "Email not valid");

            var user = _userRepository.Get(changeEmail.UserId) ?? throw new ApiException(ApiStatusCode.NotFound, "User not found");
            // An address the user already holds is not a conflict.
            var owner = changeEmail.SkipCheckExists ? null : _userRepository.GetByEmail(email);
            if (owner != null && owner.Id != user.Id)
                throw new ApiException(ApiStatusCode.Conflict, "EmailExists");

            if (changeEmail.CheckConfirmRequests)
            {
                // Get by user gives the hash of his latest live request in Value.
                var pending = _confirmRequestsRepository.Get(ConfirmRequestKeyEnum.Email.ToString(), user.Id);
                // No new code or mail is sent when the pending request already holds the same
                // address. A pending request for a different address does not block a new one.
                if (pending != null && string.Equals(_confirmRequestsRepository.Get(ConfirmRequestKeyEnum.Email.ToString(), pending.Value)?.Value, email, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            // Earlier pending requests are not removed, so an older link can still confirm its own
            // address until it expires.
            var code = AddRequest(user, ConfirmRequestKeyEnum.Email, email);
            SendEmail(email, "Подтверждение адреса электронной почты",
                $"Чтобы подтвердить адрес, откройте ссылку: {Link(changeEmail.UrlServerName, "api/v2/Confirm/Email", code)}");

            // The old address comes from the argument, or else from the stored contact. No undo
            // mail is sent when there is none or when it equals the new one.
            var oldEmail = changeEmail.OldEmail ?? user.Contact?.Email;
            if (!string.IsNullOrEmpty(oldEmail) && !string.Equals(oldEmail, email, StringComparison.OrdinalIgnoreCase))
            {
                // The undo request stores the old address as its value, so SetEmail writes that
                // address back.
                var undoCode = AddRequest(user, ConfirmRequestKeyEnum.UndoChangeEmail, oldEmail);
                SendEmail(oldEmail, "Смена адреса электронной почты",
                    $"Запрошена смена адреса на {email}. Чтобы отменить её, откройте ссылку: {Link(changeEmail.UrlServerName, "api/v2/Confirm/UndoChangeEmail", undoCode)}");
            }
        }

        public string ConfirmPassword(string code)
        {
            // Taking the request deletes it even when its user is no longer found.
            var request = TakeRequest(ConfirmRequestKeyEnum.ResetPasword, code);
            var user = request == null ? null : _userRepository.Get(request.UserId);
            if (user == null)
                return Page("Ссылка недействительна или устарела");

            // The stored password is replaced at once, and the plain new password goes out by mail
            // or SMS.
            var password = NewPassword();
            // The hash uses the contact's external id, as UpdateProfile does.
            _userRepository.UpdatePassword(user.Id, _passwordService.GetHash(password, user.Contact?.ExternalId));
            Notify(user, "Новый пароль", $"Ваш новый пароль: {password}");
            return Page("Новый пароль отправлен вам");
        }

        /// <summary>
        /// Sends the link that replaces the password: by e-mail, else by SMS to the phone.
        /// </summary>
        public void ResetPassword(User user, string server)
        {
            // The request's value is the login; ConfirmPassword uses only its UserId.
            var code = AddRequest(user, ConfirmRequestKeyEnum.ResetPasword, user.Login);
            // A user with neither an e-mail address nor a phone is sent nothing, but the request
            // still stays stored.
            Notify(user, "Сброс пароля", $"Чтобы получить новый пароль, откройте ссылку: {Link(server, "api/v2/Confirm/Password", code)}");
        }

        public User GetByToken(string token)
        {
            var accessToken = _accessTokenRepository.Get(token);
            // An unknown token gives null.
            return accessToken == null ? null : _userRepository.Get(accessToken.UserId);
        }

        public User GetByLogin(string login)
        {
            return _userRepository.Get(login);
        }

        public User Get(long id)
        {
            return _userRepository.Get(id);
        }

        public User GetByJid(string jid)
        {
            // When several users match the jid, the first one is returned.
            return _userRepository.GetByJids(new[] { jid }).FirstOrDefault();
        }

        public IEnumerable<User> GetByJids(IEnumerable<string> jids)
        {
            return _userRepository.GetByJids(jids);
        }

        public string UndoChangeEmail(string code)
        {
            return SetEmail(TakeRequest(ConfirmRequestKeyEnum.UndoChangeEmail, code))
                ? Page("Прежний адрес электронной почты восстановлен")
                : Page("Ссылка недействительна или устарела");
        }

        /// <summary>
        /// The profile proposed from a contact (its UpdateProfileRequest as JSON) is applied when
        /// approved and dropped otherwise.
        /// </summary>
        public void ConfirmUpdateUserProfileFromContact(long userId, bool approve)
        {
            // The request is fetched by user id and deleted even when declined. Unlike
            // TakeRequest, no expiry is checked here.
            var request = _confirmRequestsRepository.GetAndDelete(ConfirmRequestKeyEnum.UpdateUserProfileFromContact.ToString(), userId);
            if (!approve || string.IsNullOrEmpty(request?.Value))
                return;

            // The proposed profile goes through UpdateProfile with no server URL, and its result
            // is ignored.
            UpdateProfile(new UpdateProfileData
            {
                User = _userRepository.Get(userId),
                NewProfile = JsonConvert.DeserializeObject<UpdateProfileRequest>(request.Value)
            });
        }

        public void SetApprovedByContactList(User user)
        {
            _userService.SetApprovedByContactList(user);
        }

        public void ChangeAdditionalEmail(string email, User user)
        {
            // The user is reloaded; a user without a contact is left unchanged.
            var contact = _userRepository.Get(user.Id)?.Contact;
            if (contact == null)
                return;

            var additional = (string.IsNullOrEmpty(contact.Json) ? null : JsonConvert.DeserializeObject<ContactAdditional>(contact.Json)) ?? new ContactAdditional();
            additional.AdditionalEmail = email;
            contact.Json = JsonConvert.SerializeObject(additional);
            _userService.Save(new List<Contact> { contact });
            _userService.ResetCache(user.Id);
        }

        private ConfirmRequestEntity TakeRequest(ConfirmRequestKeyEnum key, string code)
        {
            // A blank code returns null without touching the store. Fetching deletes the request,
            // so even an expired link is used up.
            var request = string.IsNullOrWhiteSpace(code) ? null : _confirmRequestsRepository.GetAndDelete(key.ToString(), code);
            return request == null || request.Expired < DateTime.UtcNow ? null : request;
        }

        /// <summary>
        /// The address of the request becomes the user's confirmed address, unless another user
        /// took it meanwhile.
        /// </summary>
        private bool SetEmail(ConfirmRequestEntity request)
        {
            var user = request == null ? null : _userRepository.Get(request.UserId);
            if (user?.Contact == null)
                return false;

            // The address is checked again at confirmation, because another user may have
            // confirmed it after the link was sent.
            var owner = _userRepository.GetByEmail(request.Value);
            if (owner != null && owner.Id != user.Id)
                return false;

            user.Contact.Email = request.Value;
            // Both the confirmation and the undo mark the address as confirmed.
            user.Contact.IsConfirmed = true;
            _userService.Save(new List<Contact> { user.Contact });
            _userService.ResetCache(user.Id);
            return true;
        }

        private string AddRequest(User user, ConfirmRequestKeyEnum key, string value)
        {
            // 16 random bytes become 32 lowercase hex characters, and the code itself is stored as
            // HashKey.
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _confirmRequestsRepository.Add(new ConfirmRequestsAdd
            {
                UserId = user.Id,
                NameKey = key.ToString(),
                HashKey = code,
                Value = value,
                Expired = DateTime.UtcNow.Add(LinkLifetime),
                CustomerId = user.CustomerId
            });
            return code;
        }

        private void Notify(User user, string subject, string text)
        {
            // The contact address is preferred over user.Email, and e-mail wins over SMS. With
            // neither, nothing is sent and nothing is reported.
            var email = user.Contact?.Email ?? user.Email;
            if (!string.IsNullOrEmpty(email))
                SendEmail(email, subject, text);
            else if (!string.IsNullOrEmpty(user.Contact?.PhoneNumber))
                _mqService.Publish(new SendSmsMessage { ParsedPhone = user.Contact.PhoneNumber, TextMessage = text });
        }

        private void SendEmail(string email, string subject, string text)
        {
            _mqService.Publish(new SendEmailMessage { ToEmail = email, Subject = subject, TextBody = text });
        }

        private static string Link(string server, string path, string code)
        {
            server = (server ?? string.Empty).TrimEnd('/');
            if (!server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                server = "http://" + server;
            return $"{server}/{path}?code={code}";
        }

        private static string NewPassword()
        {
            // The alphabet has 56 characters and leaves out l, o, I, O, 0 and 1.
            const string letters = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var chars = Enumerable.Range(0, 10).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]);
            // Ten characters, then '#', then one digit from 0 to 9, make 12 characters in all, for
            // example aB3kPq9xYz#4.
            return new string(chars.ToArray()) + "#" + RandomNumberGenerator.GetInt32(10);
        }

        private static string Page(string text)
        {
            // The text is HTML-encoded before it goes into the page.
            return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>";
        }
    }
}
