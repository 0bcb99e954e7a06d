/*
 * Holds a feedback submission: title, message, contact details, an optional user and rating, the
 * client ip, version and OS, license, type, origin, and an array of file ids.
 */
namespace TORTELIO.Storage.Server.Dal.Settings
{
    public sealed class Feedback
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Contact { get; set; }

        public string ContactName { get; set; }

        public long? UserId { get; set; }

        public int? Rating { get; set; }

        public string Ip { get; set; }

        public string Version { get; set; }

        public string OsVersion { get; set; }

        public string License { get; set; }

        public string Type { get; set; }

        public string From { get; set; }

        public long[] FileIds { get; set; }
    }
}
