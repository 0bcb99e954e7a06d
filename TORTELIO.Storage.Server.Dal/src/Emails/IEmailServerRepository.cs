/*
 * Contract for email servers: listing them per customer or in full, saving and deleting them, and
 * finding one by domain within a customer.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailServerRepository
    {
        List<EmailServer> GetServer(int customerId);

        EmailServer Get(long id);

        List<EmailServer> GetAll();

        EmailServer Save(EmailServer server);

        void Delete(long id);

        EmailServer GetByDomain(string domain, int customerId);
    }
}
