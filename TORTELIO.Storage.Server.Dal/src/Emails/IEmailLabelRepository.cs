/*
 * Declares storage of e-mail labels: batch save, lookup by external id, and reads and deletes
 * scoped by user id, where a single label needs both its id and the user id.
 */
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;
using System.Transactions;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailLabelRepository
    {
        List<EmailLabel> Save(List<EmailLabel> items);

        EmailLabel GetByExternalId(string hash);

        List<EmailLabel> Get(long userId);

        void Delete(long id, long userId);

        EmailLabel Get(long id, long userId);

        List<EmailLabel> GetByUserId(long userId);
    }
}
