/*
 * Carries an owner id, a group uid and a list of member jids for that group.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class AddChatMemberMessage
    {
        public long OwnerId { get; set; }
        public List<string> MemberJds { get; set; }
        public string GroupUid { get; set; }
    }
}
