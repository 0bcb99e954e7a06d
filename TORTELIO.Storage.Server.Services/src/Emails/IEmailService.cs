/*
 * Declares the main mail service. It lists, reads, moves, flags, labels and deletes messages in
 * folders. It sends through SMTP or IMAP, saves attachments to disk, and manages a user's
 * mailboxes, settings and passwords. Most message members take the acting User plus a folderId.
 * Several take arrays or lists of ids so that one call can act on many messages.
 */
using System.Collections.Generic;
using MimeKit;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailService
    {
        bool Delete(long[] ids, long folderId, User user);

        bool DeleteFolder(long id, User user);

        bool RevokeEmailMessage(long id, User user);

        void Link(string password, User user);

        /// <summary>
        /// The optional callback receives a MimeKit BodyBuilder. It defaults to null, so callers
        /// that do not need it may leave it out.
        /// </summary>
        void SendSmtp(EmailMessage message, User user, System.Action<BodyBuilder> action = null);

        /// <summary>
        /// List overload of SendSmtp. It takes the same optional BodyBuilder callback.
        /// </summary>
        void SendSmtp(List<EmailMessage> messages, User user, System.Action<BodyBuilder> action = null);

        List<Counters> GetCounters(GetEmailMessageRequest request);

        void MatchConditions(long folderId, EmailSettingsFilter filter, User user);

        EmailSettingsItem SaveSettings(User user, EmailSettingsItem item);

        void SendImap(EmailMessage message, User user);

        /// <summary>
        /// directoryId is nullable and defaults to null, so callers may omit the target directory.
        /// </summary>
        object SaveToDisk(long folderId, long messageId, User user, string fileName, long? directoryId = null);

        GetEmailMessageResponse GetMessages(GetEmailMessageRequest request);

        bool MarkAsFavorite(long[] ids, long folderId, User user, bool isFavorite);

        bool MarkAsRead(long[] ids, long folderId, User user, bool wasRead);

        /// <summary>
        /// Takes two separate id arrays, ids and messageIds, plus an enable flag.
        /// </summary>
        bool UpdateLabels(long[] ids, long[] messageIds, long folderId, User user, bool enable);

        EmailMessageAttachment GetAttachments(long uid, long folderId, User user, string fileName);

        /// <summary>
        /// id and uid are both nullable here. The next overload takes a required id and an
        /// ignoreUser flag that defaults to false.
        /// </summary>
        EmailMessage GetMessage(long? id, long? uid, long folderId, User user);

        EmailMessage GetMessage(long id, User user, bool ignoreUser = false);

        long GetMessageId(long folderId, long uid, long userId);

        EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false);

        bool DeleteUids(List<long> uids, long folderId, User user);

        /// <summary>
        /// MoveMessage takes a List of externalIds. MoveMessageNew below takes an array of ids
        /// instead.
        /// </summary>
        bool MoveMessage(long fromId, long toId, List<long> externalIds, User user);

        bool MoveMessageNew(long fromId, long toId, long[] ids, User user);

        /// <summary>
        /// useCache defaults to false, so callers that omit it do not ask for cached results.
        /// </summary>
        List<UserEmail> GetUserEmails(User user, bool useCache = false);

        /// <summary>
        /// saveInServer creates the mailbox on the mail server; without it an existing mailbox is
        /// linked after its credentials are checked.
        /// </summary>
        UserEmail Save(UserEmail email, User user, bool saveInServer = true);

        UserEmail SaveExists(UserEmail email, User user);

        UserEmail GetEmail(long id);

        void DeleteUserEmail(long id, User user);

        UserEmail CheckExistsEmail(UserEmail email, User user);

        void ChangeEmailPassword(ChangeEmailPasswordRequest request, User user);

        EmailExistsStatus CheckEmailByServer(string email, int customerId);

        EmailServer FindServerByDomain(string email, int customerId);

        /// <summary>
        /// Save overload for an EmailMessage. It takes a target EmailFolderType and an
        /// ISessionContext rather than the saveInServer flag.
        /// </summary>
        void Save(EmailMessage message, User user, EmailFolderType folderType, ISessionContext session);
    }
}
