/*
 * Message describing a new call with its group uid, owner jid and id, creation time, invite link,
 * password, raw Json text, member jids, title and description. It is a plain carrier, and
 * MemberJids stays null unless the sender fills it.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class AddCallMessage
    {
        public string GroupUid { get; set; }

        public string OwnerJid { get; set; }

        public string Type { get; set; }

        public long OwnerId { get; set; }

        public DateTime Created { get; set; }

        public string InviteLink { get; set; }

        public string Password { get; set; }

        public string Json { get; set; }

        public List<string> MemberJids { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }
    }
}
