/*
 * Pairs an already parsed phone number with the SMS text.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class SendSmsMessage
    {
        public string ParsedPhone { get; set; }
        public string TextMessage { get; set; }
    }
}
