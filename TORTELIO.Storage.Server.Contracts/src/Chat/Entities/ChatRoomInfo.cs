/*
 * Chat room record, together with a lookup that turns a room type name into a
 * ChatRoomInfoTypesEnum value.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public static class ChatRoomInfoTypes
    {
        /// <summary>
        /// Returns null for null, empty or unparsable text. Otherwise Enum.TryParse ignores case,
        /// so "channel" gives Channel, and a numeric string such as "3" also parses, to Channel.
        /// </summary>
        public static ChatRoomInfoTypesEnum? Get(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;

            ChatRoomInfoTypesEnum type;

            if (!Enum.TryParse(value, true, out type))
            {
                return null;
            }

            return type;
        }
    }

    /// <summary>
    /// Room record holding the room type, title, owner by id and jid, member list, settings and
    /// invite flags; LastActivityDate is nullable.
    /// </summary>
    public sealed class ChatRoomInfo
    {
        public long Id { get; set; }

        public string GroupUid { get; set; }

        public ChatRoomInfoTypesEnum Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Photo { get; set; }

        public string InviteLink { get; set; }
        public string PinnedMessage { get; set; }

        public long OwnerId { get; set; }

        public DateTime Created { get; set; }

        public string Password { get; set; }

        public bool IsEnabled { get; set; }

        public string OwnerJid { get; set; }

        public List<ChatMember> Members { get; set; }

        public DateTime? LastActivityDate { get; set; }

        public string Json { get; set; }

        public ChatSettings ChatSetting { get; set; }

        public bool IsCanInvite { get; set; }

        public bool IsEnableLink { get; set; }
    }
}
