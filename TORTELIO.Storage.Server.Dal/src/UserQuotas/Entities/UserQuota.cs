/*
 * Defines a named quota of a given size, optionally per customer, with a default flag.
 */
namespace TORTELIO.Storage.Server.Dal.UserQuotas.Entities
{
    public class UserQuota
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public int? CustomerId { get; set; }

        public bool IsDefault { get; set; }
    }
}
