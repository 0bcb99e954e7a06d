/*
 * Carries the acting user's id, a group uid and the jids of the members concerned in that group.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class DeleteChatMemberMessage
    {
        public long CurrentUserId { get; set; }

        public List<string> MembersJid { get; set; }

        public string GroupUid { get; set; }
    }
}
