/*
 * Row shape the relations repository uses to send a batch to PostgreSQL. Its identity is the pair
 * (OwnerId, ContactId) alone, so set operations such as Distinct collapse rows that share that
 * pair.
 */
using System;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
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
                return true;

            if (!(obj is ChatUserRelationData))
                return false;

            var target = obj as ChatUserRelationData;

            return ContactId == target.ContactId && OwnerId == target.OwnerId;
        }

        /// <summary>
        /// The hash comes from the string "ContactId_OwnerId", so any two objects that Equals
        /// treats as equal also hash alike. For example, ContactId 5 and OwnerId 12 give "5_12".
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }
    }
}
