/*
 * Bundles a user, a document message, a chat message type and a machine id into one mutable
 * object.
 */
using System;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.ChatServer.Services
{
    public sealed class DocumentSyncMessage
    {
        public User User { get; set; }

        public WsDocumentMessage DocumentMessage { get; set; }

        public ChatMessageType Type { get; set; }

        /// <summary>
        /// No check here keeps this or the other properties non-null.
        /// </summary>
        public string MachineId { get; set; }
    }
}
