/*
 * A plain outgoing email: recipient address and name, subject, and both text and HTML bodies.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class SendEmailMessage
    {
        public string ToEmail { get; set; }


        public string ToName { get; set; }


        public string Subject { get; set; }


        public string TextBody { get; set; }


        public string HtmlBody { get; set; }


        /// <summary>
        /// True only when address, subject, text body and HTML body are all non-blank; ToName may
        /// be empty, and a whitespace-only subject makes it false.
        /// </summary>
        public bool IsValid => !(string.IsNullOrWhiteSpace(ToEmail)
                                 || string.IsNullOrWhiteSpace(Subject)
                                 || string.IsNullOrWhiteSpace(TextBody)
                                 || string.IsNullOrWhiteSpace(HtmlBody));
    }
}
