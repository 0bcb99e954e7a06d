/*
 * Pairs an email message with the user on whose behalf it is sent.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    public sealed class SendEmailImapMessage
    {
        public User User { get; set; }


        public EmailMessage Message { get; set; }
    }
}
