/*
 * Holds the JSON body of a feedback post, which SupportController copies field by field into a
 * stored feedback record, using Login as the contact when set and Email otherwise.
 */
namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    public sealed class FeedbackRequest
    {
        public string Subject { get; set; }

        public string Text { get; set; }

        public string Login { get; set; }

        public string Type { get; set; }

        public string Email { get; set; }

        public string Version { get; set; }

        public string OsVersion { get; set; }

        public string License { get; set; }

        public string Ip { get; set; }

        public string From { get; set; }

        public long[] FileIds { get; set; }
    }
}
