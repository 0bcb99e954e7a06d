/*
 * Email notification payload: main recipient and copies, subject, text and HTML bodies, and
 * attachments as file name plus data string.
 */
using System.Collections.Generic;

#nullable enable

namespace TORTELIO.Payments.Contracts.Messages
{
    public sealed class SendEmailNotificationMessage
    {
        public string? ToEmail { get; set; }

        public List<string>? CopyToEmails { get; set; }

        public string? ToName { get; set; }

        public string? Subject { get; set; }

        public string? TextBody { get; set; }

        public string? HtmlBody { get; set; }

        public List<AttachmentData>? Attachments { get; set; }

        /// <summary>
        /// True only when ToEmail, Subject, TextBody and HtmlBody all hold non-whitespace text;
        /// copies, name and attachments are not checked, so a message with only a text body is
        /// invalid.
        /// </summary>
        public bool IsValid =>
            !(string.IsNullOrWhiteSpace(ToEmail)
            || string.IsNullOrWhiteSpace(Subject)
            || string.IsNullOrWhiteSpace(TextBody)
            || string.IsNullOrWhiteSpace(HtmlBody));
    }

    public sealed class AttachmentData
    {
        public string? Data { get; set; }

        public string? FileName { get; set; }
    }
}
