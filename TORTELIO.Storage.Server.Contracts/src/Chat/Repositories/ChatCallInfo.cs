/*
 * Holds one call's group uid, type string, user, target jid and start time as plain settable
 * properties.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public sealed class ChatCallInfo
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public User User { get; set; }
        public string JidTo { get; set; }
        public DateTime StartDate { get; set; }
    }
}
