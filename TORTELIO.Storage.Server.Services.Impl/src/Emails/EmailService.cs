/*
 * Manages a user's linked mailboxes and their messages by combining the local repositories with
 * IMAP, SMTP and SSH calls. Linking finds the mail server from the address's domain. It then
 * either creates the account over SSH or proves the login over IMAP, and stores the mailbox with
 * an encrypted password before refreshing its folders. Message changes first resolve the user's
 * own messages of one folder through GetFolderMessages. They then apply flags, moves or deletions
 * on the IMAP folder through the folder service, and finally write the same change to the store.
 * Sending builds a MIME message from the stored form and sends it over an SMTP client logged in
 * with the decrypted mailbox password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using EmailFolder = TORTELIO.Storage.Server.Contracts.Entities.Email.EmailFolder;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// The user's mailboxes and their messages. Messages are read from the store, which the fetch
    /// keeps in step with the IMAP server; changes (read, flagged, moved, deleted) go to the IMAP
    /// server first and then to the store. Mail goes out over the mailbox's SMTP server, and what
    /// the user sends is kept in the Sent folder. Mailbox passwords are stored encrypted.
    /// </summary>
    public sealed class EmailService : IEmailService
    {
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly IEmailFolderRepository _emailFolderRepository;
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly IUserEmailSettingsRepository _userEmailSettingsRepository;
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly ICsCryptoStorageService _cryptoStorageService;
        private readonly ISecuritySettings _securitySettings;
        private readonly IFileService _fileService;
        private readonly IDocumentService _documentService;
        private readonly IDirectoryService _directoryService;
        /// <summary>
        /// Used only to queue folder refresh requests from GetMessages.
        /// </summary>
        private readonly ISingleRmqBus _singleRmqBus;

        public EmailService(IUserEmailRepository userEmailRepository, IEmailServerRepository emailServerRepository,
            IEmailFolderRepository emailFolderRepository, IEmailMessageRepository emailMessageRepository,
            IUserEmailSettingsRepository userEmailSettingsRepository, IEmailFolderService emailFolderService,
            IEmailServerIntegrationService emailServerIntegrationService, ICsCryptoStorageService cryptoStorageService,
            ISecuritySettings securitySettings, IFileService fileService, IDocumentService documentService,
            IDirectoryService directoryService, ISingleRmqBus singleRmqBus)
        {
            _userEmailRepository = userEmailRepository;
            _emailServerRepository = emailServerRepository;
            _emailFolderRepository = emailFolderRepository;
            _emailMessageRepository = emailMessageRepository;
            _userEmailSettingsRepository = userEmailSettingsRepository;
            _emailFolderService = emailFolderService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _cryptoStorageService = cryptoStorageService;
            _securitySettings = securitySettings;
            _fileService = fileService;
            _documentService = documentService;
            _directoryService = directoryService;
            _singleRmqBus = singleRmqBus;
        }

        #region mailboxes

        public List<UserEmail> GetUserEmails(User user, bool useCache = false)
        {
            return _userEmailRepository.GetByUserId(user.Id);
        }

        public UserEmail GetEmail(long id)
        {
            return _userEmailRepository.GetById(id);
        }

        public EmailServer FindServerByDomain(string email, int customerId)
        {
            var domain = email?.Split('@').LastOrDefault()?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(domain))
                return null;

            return _emailServerRepository.GetByDomain(domain, customerId)
                   ?? _emailServerRepository.GetServer(customerId).FirstOrDefault(x => (x.Domains ?? string.Empty)
                       .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                       .Any(d => string.Equals(d.Trim(), domain, StringComparison.OrdinalIgnoreCase)));
        }

        public UserEmail Save(UserEmail email, User user, bool saveInServer = true)
        {
            // Rejects an address already linked to the owner, then finds its server unless one is
            // given. With saveInServer, the account is created on the host over SSH, and the
            // server must have SSH settings. Otherwise the given password must log in over IMAP.
            // The password must be plain text on entry, because Store encrypts it.
            var owner = GetOwner(email, user);
            if (_userEmailRepository.GetByEmail(email.Email, owner.Id) != null)
                throw new ApiException(ApiStatusCode.Conflict, $"Email already linked {email.Email}");

            email.EmailServer ??= FindServerByDomain(email.Email, owner.CustomerId)
                                  ?? throw new ApiException(ApiStatusCode.NotFound, 54001, $"Email server not found for {email.Email}");
            if (saveInServer)
            {
                if (!_emailServerIntegrationService.IsSshIntegrationSetup(email.EmailServer))
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Email server {email.EmailServer.Id} has no integration");

                _emailServerIntegrationService.AddEmail(email.Email, email.Password, email);
            }
            else
            {
                CheckLogin(email);
            }

            return Store(email, owner);
        }

        public UserEmail SaveExists(UserEmail email, User user)
        {
            // Unlike Save, a mailbox that is already linked is updated in place. Its stored id is
            // copied, so the repository writes over that row; id 0 makes a new row. The login is
            // always checked over IMAP first.
            var owner = GetOwner(email, user);
            email.EmailServer ??= FindServerByDomain(email.Email, owner.CustomerId)
                                  ?? throw new ApiException(ApiStatusCode.NotFound, 54001, $"Email server not found for {email.Email}");
            CheckLogin(email);
            email.Id = _userEmailRepository.GetByEmail(email.Email, owner.Id)?.Id ?? 0;
            return Store(email, owner);
        }

        public void Link(string password, User user)
        {
            // Links the user's own account address as a mailbox and checks the password over IMAP.
            SaveExists(new UserEmail { Email = user.Email, Password = password, UserId = user.Id }, user);
        }

        public UserEmail CheckExistsEmail(UserEmail email, User user)
        {
            // Only fills in the server, and throws NotFound with code 54001 when no server serves
            // the domain.
            email.EmailServer = FindServerByDomain(email.Email, user.CustomerId)
                                ?? throw new ApiException(ApiStatusCode.NotFound, 54001, $"Email server not found for {email.Email}");
            return email;
        }

        public EmailExistsStatus CheckEmailByServer(string email, int customerId)
        {
            // No server for the domain gives Invalid. Otherwise the SSH check decides among
            // Invalid, None, Exists and NotExists.
            var server = FindServerByDomain(email, customerId);
            if (server == null)
                return EmailExistsStatus.Invalid;

            return _emailServerIntegrationService.CheckEmailExists(new UserEmail { Email = email, EmailServer = server });
        }

        public void DeleteUserEmail(long id, User user)
        {
            // Only the owner or an admin may delete. Every folder of the mailbox is removed
            // through the folder service before the mailbox row, and then Clear runs for the
            // calling user.
            var email = _userEmailRepository.GetById(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Email not found {id}");
            if (email.UserId != user.Id && !user.IsAdmin())
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} can not delete email {id}");

            foreach (var folder in _emailFolderRepository.GetByEmailId(id))
            {
                _emailFolderService.Delete(folder);
            }

            _userEmailRepository.Delete(id);
            _emailFolderService.Clear(user);
        }

        public void ChangeEmailPassword(ChangeEmailPasswordRequest request, User user)
        {
            // Looks only among the caller's own mailboxes, so another user's mailbox id gives
            // NotFound. The current password is compared with the decrypted stored one. The host
            // account is changed over SSH before the new password is encrypted and saved.
            var email = _userEmailRepository.GetByUserId(user.Id).FirstOrDefault(x => x.Id == request.EmailId)
                        ?? throw new ApiException(ApiStatusCode.NotFound, $"Email not found {request.EmailId}");
            if (request.Password != _cryptoStorageService.Decrypt(email.Password))
                throw new ApiException(ApiStatusCode.BadRequest, "Wrong email password");

            _emailServerIntegrationService.ChangePassword(email.Email, request.NewPassword, email);
            email.Password = _cryptoStorageService.Encrypt(request.NewPassword);
            _userEmailRepository.Save(email);
        }

        public EmailSettingsItem SaveSettings(User user, EmailSettingsItem item)
        {
            // Keeps one settings row per user: reusing the existing row's id makes the save an
            // update, and id 0 makes it an insert. The whole item is stored as JSON, and the saved
            // row's id is returned in the item.
            var settings = _userEmailSettingsRepository.Save(new UserEmailSettings
            {
                Id = _userEmailSettingsRepository.GetByUser(user.Id)?.Id ?? 0,
                UserId = user.Id,
                Json = JsonConvert.SerializeObject(item)
            });
            item.Id = settings.Id;
            return item;
        }

        private static User GetOwner(UserEmail email, User user)
        {
            // When an admin links a mailbox to another user id, an owner object is built from that
            // id, the admin's customer and the mailbox address. A non-admin gets AccessDenied. A
            // UserId of 0, or the caller's own id, makes the caller the owner.
            if (email.UserId > 0 && email.UserId != user.Id)
            {
                if (!user.IsAdmin())
                    throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} can not link email to user {email.UserId}");

                return new User { Id = email.UserId, CustomerId = user.CustomerId, Email = email.Email };
            }

            return user;
        }

        private void CheckLogin(UserEmail email)
        {
            try
            {
                // The IMAP connection is opened and closed only to prove the credentials. A null
                // client gives BadRequest with code 55001, and an authentication failure becomes
                // BadRequest naming the address.
                using var client = _emailFolderService.GetNewImapClient(email, false)
                                   ?? throw new ApiException(ApiStatusCode.BadRequest, 55001, $"Can not connect to email server {email.Email}");
                client.Disconnect(true);
            }
            catch (AuthenticationException ex)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Wrong login or password for {email.Email}", ex);
            }
        }

        private UserEmail Store(UserEmail email, User owner)
        {
            // The plain password is encrypted here before saving, so the object passed in holds
            // the encrypted value afterwards. The owner's folder state is then cleared and the new
            // mailbox's folders refreshed, so the folders exist before messages are read.
            email.UserId = owner.Id;
            email.Password = _cryptoStorageService.Encrypt(email.Password);
            var saved = _userEmailRepository.Save(email);
            _emailFolderService.Clear(owner);
            _emailFolderService.RefreshMailBoxFolders(owner, saved, null);
            return saved;
        }

        #endregion

        #region messages

        public GetEmailMessageResponse GetMessages(GetEmailMessageRequest request)
        {
            var user = request.User;
            // A search without a folder covers the given folder ids, or else every folder of the
            // user.
            if (request.SearchContext?.HasQuery == true && request.FolderId == null)
            {
                request.SearchContext.FolderIds ??= _emailFolderService.GetEmailFolders(user).Keys.ToList();
            }
            else
            {
                // A FolderId that is null or not positive falls back to the user's first Inbox. A
                // refresh of the chosen folder is queued on the bus. The answer below is read from
                // the store without waiting for that refresh.
                var folder = request.FolderId > 0
                    ? _emailFolderService.GetEmailFolder(request.FolderId.Value, user)
                    : _emailFolderService.GetEmailFolders(EmailFolderType.Inbox, user).FirstOrDefault()
                      ?? throw new ApiException(ApiStatusCode.NotFound, ErrorCodes.EmailErrors.NotFoundImapFolder, "Inbox not found");
                request.FolderId = folder.Id;
                _singleRmqBus.Publish(new RefreshEmailFolderItemsMessage { Request = new GetEmailMessageRequest { User = user, FolderId = folder.Id } });
            }

            return new GetEmailMessageResponse
            {
                FolderId = request.FolderId ?? 0,
                Items = _emailMessageRepository.Get(request),
                Count = _emailMessageRepository.GetCount(request),
                UnreadCount = _emailMessageRepository.GetUnreadCount(request)
            };
        }

        public List<Counters> GetCounters(GetEmailMessageRequest request)
        {
            return _emailMessageRepository.GetsCounters(request);
        }

        public EmailMessage GetMessage(long? id, long? uid, long folderId, User user)
        {
            // A positive id looks the message up by its store id. Otherwise uid is the IMAP uid
            // within folderId, and a null uid becomes 0. A message of another owner gives
            // NotFound, as if it were missing.
            var message = id > 0
                ? _emailMessageRepository.Get(new List<long> { id.Value }).FirstOrDefault()
                : _emailMessageRepository.GetByExternalId(folderId, new List<long> { uid ?? 0 }).FirstOrDefault();
            if (message == null || message.OwnerId != user.Id)
                throw new ApiException(ApiStatusCode.NotFound, $"Message not found {id ?? uid}");

            message.Attachments = _emailMessageRepository.GetEmailMessageAttachments(new List<long> { message.Id });
            // Opening an unread message marks it read on the IMAP server and in the store before
            // returning it.
            if (!message.WasRead)
            {
                MarkAsRead(new[] { message.Id }, message.FolderId, user, true);
                message.WasRead = true;
            }

            return message;
        }

        public EmailMessage GetMessage(long id, User user, bool ignoreUser = false)
        {
            var message = _emailMessageRepository.Get(new List<long> { id }).FirstOrDefault();
            // Returns null instead of throwing. ignoreUser skips the owner check, and children are
            // loaded for the message's own owner.
            if (message == null || (!ignoreUser && message.OwnerId != user?.Id))
                return null;

            message.Attachments = _emailMessageRepository.GetEmailMessageAttachments(new List<long> { id });
            message.Children = _emailMessageRepository.GetChildren(id, message.OwnerId);
            return message;
        }

        public long GetMessageId(long folderId, long uid, long userId)
        {
            // Returns 0 when no message of that user has the uid in the folder.
            return _emailMessageRepository.GetByExternalId(folderId, new List<long> { uid })
                .FirstOrDefault(x => x.OwnerId == userId)?.Id ?? 0;
        }

        public EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false)
        {
            var attachment = _emailMessageRepository.GetEmailMessageAttachment(id);
            return attachment == null || (!ignoreUser && attachment.OwnerId != user?.Id) ? null : attachment;
        }

        public EmailMessageAttachment GetAttachments(long uid, long folderId, User user, string fileName)
        {
            var message = GetMessage(uid, user);
            // The attachment is matched by file name. A stored file is read from file storage.
            // Otherwise the message is fetched read-only from its IMAP folder by its uid, and the
            // first MIME part with that name is decoded into memory.
            var attachment = message?.Attachments.FirstOrDefault(x => x.FileName == fileName);
            if (attachment == null)
                return null;

            if (attachment.FileId != null)
            {
                attachment.Stream = _fileService.Get(attachment.FileId.Value).Item1;
                return attachment;
            }

            attachment.Stream = _emailFolderService.Execute(delegate(IMailFolder imapFolder)
            {
                imapFolder.Open(FolderAccess.ReadOnly);
                var part = imapFolder.GetMessage(new UniqueId((uint)message.Uid)).BodyParts.OfType<MimePart>()
                    .FirstOrDefault(x => x.FileName == fileName);
                var stream = new MemoryStream();
                // With no matching part, the stream stays empty rather than null.
                part?.Content.DecodeTo(stream);
                // Rewinds the stream so readers start at its first byte.
                stream.Position = 0;
                return stream;
            }, user, message.FolderId);
            return attachment;
        }

        public object SaveToDisk(long folderId, long messageId, User user, string fileName, long? directoryId = null)
        {
            // Saves the attachment as a new file owned by the user and makes it a document in
            // directoryId, or in the user's My Documents directory when no directory is given.
            var attachment = GetAttachments(messageId, folderId, user, fileName)
                             ?? throw new ApiException(ApiStatusCode.NotFound, $"Attachment not found {fileName}");
            var file = _fileService.Save(new FileEntity
            {
                Name = attachment.FileName,
                MimeType = attachment.MimeType,
                Size = attachment.Stream.Length,
                OwnerId = user.Id
            }, attachment.Stream);
            var directory = directoryId ?? _directoryService.GetFolderByType(user, DirectoryType.MyDocuments).Id;
            return _documentService.SaveDocument(file, directory, user, null, null, null);
        }

        public bool MarkAsRead(long[] ids, long folderId, User user, bool wasRead)
        {
            // Changes the Seen flag on IMAP first and then in the store. The true argument asks
            // the server not to send back the new flags. Messages with a non-positive uid, such as
            // those saved with a negative uid, get no IMAP flag.
            var messages = GetFolderMessages(ids, folderId, user);
            _emailFolderService.Run(delegate(IMailFolder imapFolder)
            {
                imapFolder.Open(FolderAccess.ReadWrite);
                var uids = GetUids(messages);
                if (wasRead)
                    imapFolder.AddFlags(uids, MessageFlags.Seen, true);
                else
                    imapFolder.RemoveFlags(uids, MessageFlags.Seen, true);
            }, user, folderId);

            // With null ids, the whole folder was loaded, so the store is updated folder-wide in
            // one call.
            if (ids == null)
                _emailMessageRepository.MarkFolderAsRead(user.Id, folderId, wasRead);
            else
                _emailMessageRepository.MarkAsRead(user.Id, messages.Select(x => x.Id).ToArray(), wasRead);
            return true;
        }

        public bool MarkAsFavorite(long[] ids, long folderId, User user, bool isFavorite)
        {
            // Follows the same order as MarkAsRead: the Flagged flag is set on IMAP, then
            // Important is set in the store for the resolved messages.
            var messages = GetFolderMessages(ids, folderId, user);
            _emailFolderService.Run(delegate(IMailFolder imapFolder)
            {
                imapFolder.Open(FolderAccess.ReadWrite);
                if (isFavorite)
                    imapFolder.AddFlags(GetUids(messages), MessageFlags.Flagged, true);
                else
                    imapFolder.RemoveFlags(GetUids(messages), MessageFlags.Flagged, true);
            }, user, folderId);

            messages.ForEach(x => x.Important = isFavorite);
            _emailMessageRepository.Save(messages);
            return true;
        }

        public bool UpdateLabels(long[] ids, long[] messageIds, long folderId, User user, bool enable)
        {
            // Labels live only in the store, so there is no IMAP call. ids are label ids and
            // messageIds are the messages. Union keeps each label once, so labels {1,2} with ids
            // {2,3} become {1,2,3}, and Except with {2} leaves {1}.
            var messages = GetFolderMessages(messageIds, folderId, user);
            foreach (var message in messages)
            {
                var labels = message.Labels ?? new List<long>();
                message.Labels = (enable ? labels.Union(ids) : labels.Except(ids)).ToList();
            }

            _emailMessageRepository.Save(messages);
            return true;
        }

        public bool MoveMessage(long fromId, long toId, List<long> externalIds, User user)
        {
            // externalIds are IMAP uids in the source folder. Messages of other owners are dropped
            // before the move.
            var messages = _emailMessageRepository.GetByExternalId(fromId, externalIds).Where(x => x.OwnerId == user.Id).ToList();
            return Move(fromId, toId, messages, user);
        }

        public bool MoveMessageNew(long fromId, long toId, long[] ids, User user)
        {
            return Move(fromId, toId, GetFolderMessages(ids, fromId, user), user);
        }

        public bool DeleteUids(List<long> uids, long folderId, User user)
        {
            // With no uids, every message of the folder is deleted.
            var messages = uids.FastAny()
                ? _emailMessageRepository.GetByExternalId(folderId, uids).Where(x => x.OwnerId == user.Id).ToList()
                : GetFolderMessages(null, folderId, user);
            return Delete(messages, folderId, user);
        }

        public bool Delete(long[] ids, long folderId, User user)
        {
            return Delete(GetFolderMessages(ids, folderId, user), folderId, user);
        }

        public bool DeleteFolder(long id, User user)
        {
            // Deletes the folder on IMAP first, then its store record, then clears the user's
            // folder state.
            var folder = _emailFolderService.CheckRights(id, user);
            _emailFolderService.Run(delegate(IMailFolder imapFolder) { imapFolder.Delete(); }, user, folder);
            _emailFolderService.Delete(folder);
            _emailFolderService.Clear(user);
            return true;
        }

        public bool RevokeEmailMessage(long id, User user)
        {
            var message = GetMessage(id, user);
            // Only a sent message that has a MIME Message-ID can be revoked, and the repository
            // revokes it by that id.
            if (message == null || !message.WasSent || string.IsNullOrEmpty(message.MessageId))
                throw new ApiException(ApiStatusCode.NotFound, $"Sent message not found {id}");

            _emailMessageRepository.RevokeMessage(message.MessageId, id);
            return true;
        }

        public void MatchConditions(long folderId, EmailSettingsFilter filter, User user)
        {
            // Applies one filter to the folder. Matching messages can be marked read and flagged.
            // They are then either deleted, through the Remove flag or the Remove type, or moved
            // to a positive target folder; deletion wins over moving. Each step loads the messages
            // again by their ids.
            var messages = GetFolderMessages(null, folderId, user).Where(x => IsMatch(x, filter)).ToList();
            if (!messages.Any())
                return;

            var ids = messages.Select(x => x.Id).ToArray();
            var action = filter.Action ?? new EmailSettingsFilterAction();
            if (action.MarkAsRead)
                MarkAsRead(ids, folderId, user, true);
            if (action.MarkAsFavorite)
                MarkAsFavorite(ids, folderId, user, true);
            if (action.Remove || action.Type == EmailFilterAction.Remove)
                Delete(ids, folderId, user);
            else if (action.Type == EmailFilterAction.Move && action.MoveToFolderId > 0)
                MoveMessageNew(folderId, action.MoveToFolderId.Value, ids, user);
        }

        public void Save(EmailMessage message, User user, EmailFolderType folderType, ISessionContext session)
        {
            // Stores the message in the mailbox's special folder of folderType without sending it.
            // The sender defaults to the mailbox address and the user's name, the date is now, and
            // the message counts as read.
            var mailbox = GetMailbox(message, user);
            var folder = _emailFolderService.GetSpecialFolder(mailbox.Id, folderType, session)
                         ?? throw new ApiException(ApiStatusCode.NotFound, ErrorCodes.EmailErrors.NotFoundImapFolder, $"Folder {folderType} not found");
            message.OwnerId = user.Id;
            message.FolderId = folder.Id;
            message.From ??= new EmailMessageAddress { Address = mailbox.Email, Name = user.Contact?.FullName };
            message.Date = DateTime.UtcNow;
            message.WasRead = true;
            var stored = new List<EmailMessageAttachment>();
            // An existing id must belong to the user, and its stored attachments are loaded so
            // GetAttachmentsToSave can keep or drop them.
            if (message.Id > 0)
            {
                var saved = _emailMessageRepository.Get(new List<long> { message.Id }).FirstOrDefault();
                if (saved == null || saved.OwnerId != user.Id)
                    throw new ApiException(ApiStatusCode.NotFound, $"Message not found {message.Id}");
                stored = _emailMessageRepository.GetEmailMessageAttachments(new List<long> { message.Id });
            }

            message.Attachments = GetAttachmentsToSave(message, stored, user);
            message.HasAttachments = message.Attachments.Any();
            if (message.Id == 0)
            {
                // A new message gets a negative uid from the current ticks. GetUids skips negative
                // uids, so IMAP calls leave this store-only copy alone.
                message.Uid = -DateTime.UtcNow.Ticks;
                _emailMessageRepository.Save(new List<EmailMessage> { message });
            }
            else
            {
                _emailMessageRepository.UpdateFull(message);
            }
        }

        /// <summary>
        /// The attachments a saved message keeps. The repository writes an attachment with an id
        /// over the row of that id and adds every attachment without one, so: an id names only an
        /// attachment this message already has; an attachment given again by its file or name
        /// takes the stored row's id; a file id names a file of the user's own; content in Base64
        /// becomes a new file. The stored attachments left out of a given list are removed.
        /// </summary>
        private List<EmailMessageAttachment> GetAttachmentsToSave(EmailMessage message, List<EmailMessageAttachment> stored, User user)
        {
            if (message.Attachments == null)
                return stored;

            var result = new List<EmailMessageAttachment>();
            foreach (var attachment in message.Attachments)
            {
                // Finds the stored row this item repeats: by id, or, when no Base64 content is
                // sent, by file id and else by name. Base64 content never matches a stored row, so
                // it always becomes a new file.
                var same = attachment.Id > 0
                    ? stored.FirstOrDefault(x => x.Id == attachment.Id)
                    : attachment.Base64 == null
                        ? stored.FirstOrDefault(x => attachment.FileId != null ? x.FileId == attachment.FileId : x.FileName == attachment.FileName)
                        : null;
                if (same != null)
                {
                    // A stored row named twice is kept once.
                    if (!result.Contains(same))
                        result.Add(same);
                    continue;
                }

                if (attachment.Base64 != null)
                {
                    var content = new MemoryStream(Convert.FromBase64String(attachment.Base64));
                    attachment.FileId = _fileService.Save(new FileEntity { Name = attachment.FileName, MimeType = attachment.MimeType, Size = content.Length, OwnerId = user.Id }, content).Id;
                    attachment.Size = content.Length;
                    attachment.Base64 = null;
                }
                else if (attachment.FileId == null || !IsOwnFile(attachment.FileId.Value, user))
                    continue;

                // Id 0 makes the repository add a row instead of writing over the row of a
                // caller-chosen id.
                attachment.Id = 0;
                attachment.Hash = null;
                result.Add(attachment);
            }

            // Only stored attachments that have a file are deleted this way, matched by message id
            // and file id.
            foreach (var removed in stored.Where(x => !result.Contains(x) && x.FileId != null))
                _emailMessageRepository.DeleteAttachments(message.Id, removed.FileId.Value);

            return result;
        }

        private bool IsOwnFile(long fileId, User user)
        {
            // Reads the file only to check its owner, and disposes the content stream at once. A
            // missing file counts as not owned.
            var file = _fileService.Get(fileId);
            file?.Item1?.Dispose();
            return file?.Item2?.OwnerId == user.Id;
        }

        #endregion

        #region sending

        public void SendSmtp(EmailMessage message, User user, Action<BodyBuilder> action = null)
        {
            SendSmtp(new List<EmailMessage> { message }, user, action);
        }

        public void SendSmtp(List<EmailMessage> messages, User user, Action<BodyBuilder> action = null)
        {
            // An empty list returns before any connection is made. The first message picks the
            // mailbox, by its From address, for the whole batch, and one SMTP connection sends
            // every message. Nothing is stored in Sent here.
            if (!messages.Any())
                return;

            var mailbox = GetMailbox(messages[0], user);
            using var client = GetSmtpClient(mailbox);
            foreach (var message in messages)
            {
                client.Send(GetMimeMessage(message, mailbox, action));
            }

            client.Disconnect(true);
        }

        public void SendImap(EmailMessage message, User user)
        {
            var mailbox = GetMailbox(message, user);
            // For a stored message, the attachments are the stored ones plus new Base64 items; any
            // other given items are left out.
            if (message.Id > 0)
                message.Attachments = _emailMessageRepository.GetEmailMessageAttachments(new List<long> { message.Id })
                    .Concat((message.Attachments ?? new List<EmailMessageAttachment>()).Where(x => x.Id == 0 && x.Base64 != null)).ToList();

            // Threads the reply by the replied message's Message-ID, and only when that message is
            // the user's.
            if (message.ReplyToId > 0)
                message.MimeReplyToId ??= _emailMessageRepository.Get(new List<long> { message.ReplyToId.Value }).FirstOrDefault(x => x.OwnerId == user.Id)?.MessageId;
            var mime = GetMimeMessage(message, mailbox, null);
            // Sends first. Only after the send succeeds is the same MIME message appended to the
            // IMAP Sent folder as read, and the uid the server returns links the stored copy to
            // it.
            using (var client = GetSmtpClient(mailbox))
            {
                client.Send(mime);
                client.Disconnect(true);
            }

            UniqueId? uid;
            using (var imapClient = _emailFolderService.GetClient(mailbox))
            {
                var sent = _emailFolderService.GetFolder(imapClient, EmailFolderType.Sent);
                uid = sent?.Append(mime, MessageFlags.Seen);
            }

            var sentFolder = _emailFolderService.GetSpecialFolder(mailbox.Id, EmailFolderType.Sent, null);
            // Only a message already in the store is moved to the Sent folder record; a new
            // message is not stored here. When the append returns no uid, a negative ticks value
            // is used instead.
            if (message.Id > 0 && sentFolder != null)
            {
                message.FolderId = sentFolder.Id;
                message.Uid = uid?.Id ?? -DateTime.UtcNow.Ticks;
                message.WasSent = true;
                message.MessageId = mime.MessageId;
                _emailMessageRepository.Save(new List<EmailMessage> { message });
            }
        }

        private UserEmail GetMailbox(EmailMessage message, User user)
        {
            // Picks the mailbox whose address equals the From address, case ignored, and otherwise
            // the user's first mailbox. A user with no mailbox is told to set up the integration.
            var mailboxes = _userEmailRepository.GetByUserId(user.Id);
            return mailboxes.FirstOrDefault(x => string.Equals(x.Email, message.From?.Address, StringComparison.OrdinalIgnoreCase))
                   ?? mailboxes.FirstOrDefault()
                   ?? throw new ApiException(ApiStatusCode.Unacceptable, ErrorCodes.SettingsErrors.SetupEmailSshIntegration, $"Please setup integration with email server {user.Id};{user.Email}");
        }

        private SmtpClient GetSmtpClient(UserEmail mailbox)
        {
            // The caller owns the returned connected client and must dispose it.
            // SmtpConnectionType is cast straight to SecureSocketOptions, so its values must match
            // that enum.
            var server = mailbox.EmailServer ?? throw new InvalidOperationException($"Email server does not setup for user {mailbox.Id}");
            var client = new SmtpClient();
            // When this setting is on, certificate revocation checks are skipped and every server
            // certificate is accepted.
            if (_securitySettings.SwitchOffCheckSslCert)
            {
                client.CheckCertificateRevocation = false;
                client.ServerCertificateValidationCallback = (s, c, h, e) => true;
            }

            client.Connect(server.SmtpServer, server.SmtpPort, (SecureSocketOptions)server.SmtpConnectionType);
            // Authenticates only when the login type is not anonymous and the server advertises
            // AUTH, using the mailbox address and the decrypted password.
            if (server.SmtpLoginType != EmailLoginType.Anonymous && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            {
                client.Authenticate(SaslMechanism.Create(_emailFolderService.GetLoginPlain(server.SmtpLoginType),
                    new NetworkCredential(mailbox.Email, _cryptoStorageService.Decrypt(mailbox.Password))));
            }

            return client;
        }

        private MimeMessage GetMimeMessage(EmailMessage message, UserEmail mailbox, Action<BodyBuilder> action)
        {
            var mime = new MimeMessage { Subject = message.Subject ?? string.Empty };
            // From always uses the mailbox address, and only the display name comes from the
            // message. InternetAddress.Parse throws on a malformed recipient, which stops the
            // whole send.
            mime.From.Add(new MailboxAddress(message.From?.Name ?? string.Empty, mailbox.Email));
            mime.To.AddRange((message.To ?? new List<string>()).Select(InternetAddress.Parse));
            mime.Cc.AddRange((message.Cc ?? new List<string>()).Select(InternetAddress.Parse));
            mime.Bcc.AddRange((message.Bcc ?? new List<string>()).Select(InternetAddress.Parse));
            if (message.Important)
                mime.Importance = MessageImportance.High;
            if (!string.IsNullOrEmpty(message.MimeReplyToId))
                mime.InReplyTo = message.MimeReplyToId;

            var builder = new BodyBuilder { TextBody = message.Body, HtmlBody = message.HtmlBody };
            foreach (var attachment in message.Attachments ?? new List<EmailMessageAttachment>())
            {
                // Content comes from Base64 when it is given, and from file storage otherwise. An
                // item with neither is left out.
                var content = attachment.Base64 != null
                    ? Convert.FromBase64String(attachment.Base64)
                    : attachment.FileId != null ? ReadFile(attachment) : null;
                if (content == null)
                    continue;

                // The content type is taken from ContentType, then MimeType, then
                // application/octet-stream. A Cid lets the HTML body refer to the part inline.
                var part = builder.Attachments.Add(attachment.FileName, content, ContentType.Parse(attachment.ContentType ?? attachment.MimeType ?? "application/octet-stream"));
                if (!string.IsNullOrEmpty(attachment.Cid))
                    part.ContentId = attachment.Cid;
            }

            // The caller's action runs last, so it can change or add to the body before the body
            // is built.
            action?.Invoke(builder);
            mime.Body = builder.ToMessageBody();
            return mime;
        }

        private byte[] ReadFile(EmailMessageAttachment attachment)
        {
            // A file id whose file is not in storage throws, so the message is not sent without
            // that attachment.
            var stream = _fileService.Get(attachment.FileId.Value)?.Item1
                         ?? throw new InvalidOperationException($"File {attachment.FileId} of attachment {attachment.FileName} is not in the file storage");
            return ReadAll(stream);
        }

        private static byte[] ReadAll(Stream stream)
        {
            // The source stream is disposed after it is copied into memory.
            using (stream)
            {
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        #endregion

        #region helpers

        /// <summary>
        /// The listed messages of the folder, or all of it when no ids are given; only the user's.
        /// </summary>
        private List<EmailMessage> GetFolderMessages(long[] ids, long folderId, User user)
        {
            // CheckRights runs before any read. With ids, messages from another folder or owner
            // are dropped without error. Without ids, the whole folder, children included, is read
            // as one page of size int.MaxValue.
            _emailFolderService.CheckRights(folderId, user);
            if (ids != null)
                return _emailMessageRepository.Get(ids.ToList()).Where(x => x.OwnerId == user.Id && x.FolderId == folderId).ToList();

            return _emailMessageRepository.Get(new GetEmailMessageRequest { User = user, FolderId = folderId, Size = int.MaxValue, IncludeChildren = true });
        }

        private static List<UniqueId> GetUids(IEnumerable<EmailMessage> messages)
        {
            // Only positive uids are IMAP uids. Negative ones mark copies that exist only in the
            // store, such as -ticks drafts or messages moved without a new uid, and are skipped.
            return messages.Where(x => x.Uid > 0).Select(x => new UniqueId((uint)x.Uid)).ToList();
        }

        private bool Move(long fromId, long toId, List<EmailMessage> messages, User user)
        {
            // An empty list returns false without touching IMAP.
            if (!messages.Any())
                return false;

            // Moves the messages on IMAP, then rewrites each message's folder and uid in the
            // store.
            var map = _emailFolderService.Execute(delegate(IMailFolder from, IMailFolder to)
            {
                from.Open(FolderAccess.ReadWrite);
                return from.MoveTo(GetUids(messages), to);
            }, user, fromId, toId);

            foreach (var message in messages)
            {
                message.FolderId = toId;
                // The map gives the new uid for each old one, so uid 15 moved to 203 is stored as
                // 203. With no map or no entry, the uid becomes minus the store id, which keeps it
                // unique and skipped by later IMAP calls.
                message.Uid = map != null && map.TryGetValue(new UniqueId((uint)message.Uid), out var uid) ? uid.Id : -message.Id;
            }

            _emailMessageRepository.Save(messages);
            return true;
        }

        private bool Delete(List<EmailMessage> messages, long folderId, User user)
        {
            if (!messages.Any())
                return false;

            var folder = _emailFolderService.GetEmailFolder(folderId, user);
            // Deleting moves the messages to the same mailbox's Trash when it has one. Only in
            // Trash itself, or when there is no Trash, are messages flagged Deleted, expunged and
            // removed from the store.
            var trash = _emailFolderService.GetEmailFolders(EmailFolderType.Trash, user).FirstOrDefault(x => x.UserEmailId == folder.UserEmailId);
            if (trash != null && trash.Id != folderId)
                return Move(folderId, trash.Id, messages, user);

            _emailFolderService.Run(delegate(IMailFolder imapFolder)
            {
                imapFolder.Open(FolderAccess.ReadWrite);
                imapFolder.AddFlags(GetUids(messages), MessageFlags.Deleted, true);
                // Expunge removes every message flagged Deleted in the folder, not only these.
                imapFolder.Expunge();
            }, user, folder);
            _emailMessageRepository.Delete(messages.Select(x => x.Id).ToList());
            return true;
        }

        private static bool IsMatch(EmailMessage message, EmailSettingsFilter filter)
        {
            var conditions = filter.Conditions ?? new List<EmailSettingsFilterCondition>();
            // A filter without conditions matches nothing.
            if (!conditions.Any())
                return false;

            var results = conditions.Select(x =>
            {
                // Each condition is a case-insensitive substring test on the chosen field, and any
                // other field value searches From, To, Subject and Body joined with semicolons. An
                // empty condition value is found in every string.
                var value = x.Field switch
                {
                    EmailField.From => message.From?.ToString(),
                    EmailField.To => string.Join(";", message.To ?? new List<string>()),
                    EmailField.Cc => string.Join(";", message.Cc ?? new List<string>()),
                    EmailField.Bcc => string.Join(";", message.Bcc ?? new List<string>()),
                    EmailField.Subject => message.Subject,
                    EmailField.Body => message.Body + message.HtmlBody,
                    _ => $"{message.From};{string.Join(";", message.To ?? new List<string>())};{message.Subject};{message.Body}"
                } ?? string.Empty;
                var contains = value.Contains(x.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                return x.Type == EmailFilterCondition.NotEqual ? !contains : contains;
            }).ToList();
            // IsAny needs one true result; otherwise every result must be true. NotEqual inverts a
            // condition's test before this step.
            return filter.IsAny ? results.Any(x => x) : results.All(x => x);
        }

        #endregion
    }
}
