/*
 * Request tagged SendMessage by its type, carrying a recipient id, a send time and the text.
 */
using System;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class SendMessageCommandRequest : CommandRequest
    {
        public override ChatCommandType ChatCommandType => ChatCommandType.SendMessage;

        [DataMember]
        public long RecipientId { get; set; }

        /// <summary>
        /// SendTime is a plain DateTime, so its Kind decides whether it is read as local time or
        /// UTC.
        /// </summary>
        [DataMember]
        public DateTime SendTime { get; set; }

        [DataMember]
        public string Text { get; set; }
    }
}
