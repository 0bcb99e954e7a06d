/*
 * Carries a group uid, the user jids and call records for that group, and a CallRequestStates
 * value for the request.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class SaveCallMembersMessage
    {
        public string GroupUid { get; set; }

        public List<string> UserJids { get; set; }

        public List<ChatCallInfo> Calls { get; set; }

        public CallRequestStates CallRequestState { get; set; }
    }
}
