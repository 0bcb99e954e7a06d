/*
 * E-mail request: recipient address and name, subject, and text and HTML bodies.
 */
namespace TORTELIO.Storage.Server.Contracts.Messages
{
    public class SendEmailMessage
    {
        public string ToEmail { get; set; }

        public string? ToName { get; set; }

        public string? Subject { get; set; }

        public string? TextBody { get; set; }

        public string? HtmlBody { get; set; }

        /// <summary>
        /// All four of address, subject, text body and HTML body must be non-blank; ToName is not
        /// checked.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(ToEmail) && !string.IsNullOrWhiteSpace(Subject) &&
                               !string.IsNullOrWhiteSpace(TextBody) && !string.IsNullOrWhiteSpace(HtmlBody);
    }
}
