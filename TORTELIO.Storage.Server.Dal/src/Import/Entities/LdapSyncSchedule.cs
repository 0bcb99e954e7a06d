/*
 * Stores a schedule row per customer with a nullable last date.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Import.Entities
{
    public sealed class LdapSyncSchedule
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public DateTime? LastDate { get; set; }
    }
}
