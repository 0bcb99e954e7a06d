/*
 * Declares listing, adding, linking, reading and deleting email domains, scoped by customer and
 * mail server.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Entities;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailDomainsService
    {
        IEnumerable<EmailDomain> GetEmailDomains(long serverId, int customerId);

        /// <summary>
        /// record is an out parameter, so every implementation must assign it before it returns.
        /// serverId is an int here but a long in GetEmailDomains, so a long id needs an explicit
        /// cast.
        /// </summary>
        CheckDomainStatus LinkDomain(string domain, bool check, int serverId, out string record);

        EmailDomain AddDomain(string domain, int customerId, int serverId);

        EmailDomainExtended GetEmailDomain(long id, bool isCheck);

        void DeleteEmailDomain(long id);

        string LinkRecordInfo(long serverId);
    }
}
