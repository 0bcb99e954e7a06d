/*
 * Links a customer's domain to a mail server and tracks its DNS records. LinkRecordInfo gives the
 * server's host; an unknown server throws NotFound before any other step. LinkDomain can check
 * that the domain's MX record already names that host. AddDomain stores an MX and an SPF record as
 * JSON, and GetEmailDomain can re-query them, saving each result. All DNS queries go through one
 * LookupClient that the service creates itself; it is not injected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DnsClient;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// A customer's own mail domains served by one of its mail servers. A domain is linked when
    /// its MX record names the server's host (the link record); once added, its MX and SPF
    /// records are kept with the state of their last check in DNS.
    /// </summary>
    public sealed class EmailDomainsService : IEmailDomainsService
    {
        private readonly IEmailDomainsRepository _emailDomainsRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly ILookupClient _lookupClient = new LookupClient();

        public EmailDomainsService(IEmailDomainsRepository emailDomainsRepository, IEmailServerRepository emailServerRepository)
        {
            _emailDomainsRepository = emailDomainsRepository;
            _emailServerRepository = emailServerRepository;
        }

        public IEnumerable<EmailDomain> GetEmailDomains(long serverId, int customerId)
        {
            return _emailDomainsRepository.GetAll(serverId, customerId);
        }

        public CheckDomainStatus LinkDomain(string domain, bool check, int serverId, out string record)
        {
            // The record is set before any early return, so the caller always gets the expected
            // host, even for an existing domain.
            record = LinkRecordInfo(serverId);
            if (_emailDomainsRepository.GetByDomain(domain) != null)
                return CheckDomainStatus.Exists;

            // Without check, no DNS query is made and a new domain gives None.
            if (!check)
                return CheckDomainStatus.None;

            try
            {
                var mx = _lookupClient.Query(domain, QueryType.MX);
                // A nonexistent domain is reported apart from one that lacks the record; the MX
                // check itself makes a second query.
                if (mx.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain)
                    return CheckDomainStatus.NotExists;

                return IsFound(domain, DNSRecordType.MX, record) ? CheckDomainStatus.Success : CheckDomainStatus.NotExistsRecord;
            }
            catch (DnsResponseException)
            {
                return CheckDomainStatus.Error;
            }
        }

        public EmailDomain AddDomain(string domain, int customerId, int serverId)
        {
            // AddDomain neither checks whether the domain already exists nor queries DNS.
            var host = LinkRecordInfo(serverId);
            var records = new EmailDomainJson
            {
                Records = new List<EmailDomainRecord>
                {
                    new EmailDomainRecord { Record = DNSRecord.MX, Type = DNSRecordType.MX, Name = domain, Value = host, Priority = 10, IsSuccess = true },
                    new EmailDomainRecord { Record = DNSRecord.SPF, Type = DNSRecordType.TXT, Name = domain, Value = $"v=spf1 mx a:{host} ~all" }
                }
            };
            return _emailDomainsRepository.Add(new EmailDomain
            {
                Domain = domain,
                CustomerId = customerId,
                ServerId = serverId,
                Json = JsonConvert.SerializeObject(records)
            });
        }

        public EmailDomainExtended GetEmailDomain(long id, bool isCheck)
        {
            var domain = _emailDomainsRepository.Get(id);
            if (domain == null)
                return null;

            var result = new EmailDomainExtended
            {
                Id = domain.Id,
                Domain = domain.Domain,
                CustomerId = domain.CustomerId,
                ServerId = domain.ServerId,
                Json = domain.Json,
                JsonObject = JsonConvert.DeserializeObject<EmailDomainJson>(domain.Json ?? "{}") ?? new EmailDomainJson()
            };
            result.JsonObject.Records ??= new List<EmailDomainRecord>();
            // A check re-queries every record, updates IsSuccess and saves the new JSON. Without a
            // check, the last stored states are returned.
            if (isCheck)
            {
                foreach (var record in result.JsonObject.Records)
                {
                    record.IsSuccess = IsFound(record.Name, record.Type, record.Value);
                }

                result.Json = JsonConvert.SerializeObject(result.JsonObject);
                _emailDomainsRepository.UpdateJson(id, result.Json);
            }

            return result;
        }

        public void DeleteEmailDomain(long id)
        {
            _emailDomainsRepository.Delete(id);
        }

        /// <summary>
        /// The host the MX record of a linked domain must name: the server's SMTP host.
        /// </summary>
        public string LinkRecordInfo(long serverId)
        {
            var server = _emailServerRepository.Get(serverId) ?? throw new ApiException(ApiStatusCode.NotFound, $"Email server not found {serverId}");
            // The SMTP host is used, or the IMAP host when there is no SMTP host.
            return server.SmtpServer ?? server.ImapServer;
        }

        private bool IsFound(string name, DNSRecordType type, string value)
        {
            try
            {
                // MX records are looked up as MX; every other type is queried as TXT.
                var answers = _lookupClient.Query(name, type == DNSRecordType.MX ? QueryType.MX : QueryType.TXT).Answers;
                // MX hosts are compared without their trailing dot and ignoring case, so
                // "mail.example.com." matches "mail.example.com". A TXT record matches when one of
                // its strings equals the whole value.
                return type == DNSRecordType.MX
                    ? answers.MxRecords().Any(x => string.Equals(x.Exchange.Value.TrimEnd('.'), value, StringComparison.OrdinalIgnoreCase))
                    : answers.TxtRecords().Any(x => x.Text.Any(t => string.Equals(t, value, StringComparison.OrdinalIgnoreCase)));
            }
            catch (DnsResponseException)
            {
                // A DNS error counts as not found rather than being thrown.
                return false;
            }
        }
    }
}
