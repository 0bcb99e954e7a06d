
/*
 * Compact message state: Uid and Id, flags for revoked, deleted, read and important, and a long
 * Tag.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class ShortEmailMessage
    {
        public long Uid { get; set; }

        public long Id { get; set; }

        public bool IsRevoked { get; set; }

        public bool IsDeleted { get; set; }

        public bool WasRead { get; set; }

        public bool Important { get; set; }

        public long Tag { get ; set; }
    }
}
