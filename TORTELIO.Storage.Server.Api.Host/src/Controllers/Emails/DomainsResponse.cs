/*
 * Response for the domains endpoint: a flat list pairing each domain name with the id of the
 * server it came from.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    public sealed class DomainsResponse
    {
        public List<DomainShortInfo> Domains { get; set; }
    }

    public sealed class DomainShortInfo
    {
        public long ServerId { get; set; }
        public string Domain { get; set; }
    }

}
