/*
 * Holds a Size and a Count for one pair of OwnerId and MimeType.
 */
namespace TORTELIO.Storage.Server.Dal.Core
{
    public sealed class UserStatistics
    {
        public long Size { get; set; }

        public long Count { get; set; }

        public long OwnerId { get; set; }

        public string MimeType { get; set; }
    }
}
