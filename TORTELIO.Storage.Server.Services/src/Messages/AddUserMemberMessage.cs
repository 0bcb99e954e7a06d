/*
 * Carries an owner id and a list of member jids, without any group uid.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class AddUserMemberMessage
    {
        public long OwnerId { get; set; }

        public List<string> MemberJds { get; set; }
    }
}
