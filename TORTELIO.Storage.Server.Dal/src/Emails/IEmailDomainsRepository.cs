/*
 * Contract for adding, reading and deleting email domains. Domains are listed per server and
 * customer, looked up by name, and can have their JSON replaced.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailDomainsRepository
    {
        EmailDomain Add(EmailDomain domain);

        EmailDomain Get(long id);

        IEnumerable<EmailDomain> GetAll(long serverId, int customerId);

        EmailDomain GetByDomain(string domain);

        void Delete(long id);

        void UpdateJson(long id, string json);
    }
}
