/*
 * Row shape for the table-valued parameter that the repository's Save builds. Properties mirror
 * the ChatUserRelations columns. Equality depends only on the (OwnerId, ContactId) pair, so
 * Distinct collapses rows that repeat a pair.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
    internal sealed class ChatUserRelationData
    {
        public ChatUserRelationData()
        {
        }

        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }
        public bool Enable { get; set; }
        public int State { get; set; }
        public long? UserId { get; set; }
        public string Json { get; set; }
        public int Type { get; set; }
        public DateTime? HoldTo { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }

            if (!(obj is ChatUserRelationData))
            {
                return false;
            }

            var t = obj as ChatUserRelationData;

            // Name, State, Json and the other fields are ignored here. Two rows for the same owner
            // and contact count as equal even when their other values differ.
            return ContactId == t.ContactId && OwnerId == t.OwnerId;
        }

        /// <summary>
        /// The hash is built from the same pair as Equals, so equal objects hash alike. For
        /// example, ContactId 5 and OwnerId 9 hash the string "5_9".
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }
    }
}
