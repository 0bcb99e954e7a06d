/*
 * An outgoing payment email with a main recipient, copy addresses, subject, text and HTML bodies
 * and attachments.
 */
using System.Collections.Generic;

namespace TORTELIO.Payments.Contracts.Messages
{
    public class SendEmailMessage
    {
        public string ToEmail { get; set; }

        public List<string> CopyToEmails { get; set; }

        public string ToName { get; set; }

        public string Subject { get; set; }

        public string TextBody { get; set; }

        public string HtmlBody { get; set; }

        public List<AttachmentData> Attachments { get; set; }

        /// <summary>
        /// True only when address, subject, text body and HTML body are all non-blank; copy
        /// addresses, name and attachments are not checked and may be null or empty.
        /// </summary>
        public bool IsValid => !(string.IsNullOrWhiteSpace(ToEmail)
                                 || string.IsNullOrWhiteSpace(Subject)
                                 || string.IsNullOrWhiteSpace(TextBody)
                                 || string.IsNullOrWhiteSpace(HtmlBody));
    }
}
