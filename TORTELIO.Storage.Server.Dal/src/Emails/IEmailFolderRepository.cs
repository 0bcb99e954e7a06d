/*
 * Contract for a user's email folders: saving them, finding them by internal or external id,
 * listing them by user, parent or mailbox, and updating their status and fetch info.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailFolderRepository
    {
        void UpdateStatus(long id, EmailFolderStatus status);

        void UpdateFetchInfo(EmailFolder folder);

        EmailFolder Save(EmailFolder item);

        EmailFolder GetByExternalId(string id);

        EmailFolder Get(long id);

        /// <summary>
        /// parentId is nullable, so a name can be looked up with or without a parent folder.
        /// </summary>
        EmailFolder GetExists(string name, long? parentId, long userId);

        void Delete(long id);

        EmailFolder Get(long id, long userId);

        List<EmailFolder> GetByUserId(long userId);

        List<EmailFolder> GetChildren(long id);

        /// <summary>
        /// The session context is optional and defaults to null.
        /// </summary>
        List<EmailFolder> GetByEmailId(long userEmailId, ISessionContext sessionContext = null);
    }
}
