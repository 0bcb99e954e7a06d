/*
 * Typed shape of a domain's extra data: a list of DNS records, each with a success flag, a record
 * kind and type, a name, a value and an optional priority.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Emails;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public class EmailDomainJson
    {
        public List<EmailDomainRecord> Records { get; set; }
    }

    public class EmailDomainRecord
    {
        public bool IsSuccess { get; set; }

        public DNSRecord Record { get; set; }

        public DNSRecordType Type { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Nullable, because a priority is set only for some record types.
        /// </summary>
        public int? Priority { get; set; }
    }
}
