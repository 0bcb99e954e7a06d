/*
 * Contract for email attachments. Create and Update work from a whole message plus a session
 * context. Reads go by message id, and deletes go by attachment ids or by file id.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailAttachmentRepository
    {
        void Create(EmailMessage message, ISessionContext sessionContext);

        void Update(EmailMessage message, ISessionContext sessionContext);

        void Delete(List<long> ids, ISessionContext sessionContext);

        List<EmailMessageAttachment> Get(long messageId);

        void DeleteByFileId(long id);
    }
}
