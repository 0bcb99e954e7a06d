/*
 * Declares storage of e-mail messages and their attachments: batch saves, full and short updates,
 * deletes, read marks, revocation, thread ids, counters and lookups by internal id, folder-scoped
 * external id or owner. Several members are overloads that differ only in argument type, so the
 * argument chosen decides the operation: Delete takes one id or a list, Save takes messages or
 * attachments, and GetThread takes one thread id or many.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailMessageRepository
    {
        void Delete(long id);

        void DeleteAttachments(long messageId, long fileId);

        void Delete(IList<long> ids);

        void MarkAsRead(long ownerId, long[] ids, bool wasRead);

        void MarkFolderAsRead(long ownerId, long folderId, bool wasRead);

        /// <summary>
        /// The type is named through its namespace, so this overload takes the message type from
        /// Contracts.Entities.Email.
        /// </summary>
        void Save(List<Server.Contracts.Entities.Email.EmailMessage> messages);

        void Save(List<EmailMessageAttachment> items);

        void UpdateFull(EmailMessage item);

        List<EmailMessage> Get(List<long> ids);

        List<EmailMessage> GetAll(long? startId, int size);

        List<string> IsRevoked(List<string> messageIds);

        void RevokeMessage(string messageId, long id);

        EmailMessageAttachment GetEmailMessageAttachment(long id);

        List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds);

        void DeleteAttachments(List<long> messageIds);

        List<EmailMessage> GetByExternalId(long folderId, List<long> ids);

        List<EmailMessage> GetThread(long ownerId, string threadId);

        List<EmailMessage> GetThread(long ownerId, List<string> threadIds);

        string GetTreadId(List<string> ids);

        string UpdateTreadId(List<string> ids, string threadId);

        List<EmailMessage> GetByOwnerExternalId(long ownerId, List<long> ids);

        List<string> GetExists(long folderId, List<long> ids);

        /// <summary>
        /// The ids argument may be left out and then defaults to null; results are keyed by a long.
        /// </summary>
        Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null);

        List<EmailMessage> Get(GetEmailMessageRequest request);

        List<long> GetLinked(long id);

        /// <summary>
        /// Takes a hash and returns a single attachment, unlike the same-named overload that takes
        /// message ids and returns a list.
        /// </summary>
        EmailMessageAttachment GetEmailMessageAttachments(string hash);

        List<EmailMessageAttachment> GetAttachments(long userId, long userEmailId);

        long GetMaxUid(long folderId);

        List<long> GetIds(GetEmailMessageRequest request);

        int GetCount(GetEmailMessageRequest request);

        int GetUnreadCount(GetEmailMessageRequest request);

        List<Counters> GetsCounters(GetEmailMessageRequest request);

        List<EmailMessage> GetChildren(long id, long userId);

        List<EmailMessage> GetChildren(List<long> ids, long userId);

        void Update(List<ShortEmailMessage> items);
    }
}
