/*
 * Records a link from an owner to a contact, with its state, an optional linked user, a JSON
 * payload and optional timestamp and hold-until times. Equality and hashing use only ContactId and
 * OwnerId, so two relations for the same pair compare equal even when State or Enable differ.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
	public sealed class ChatUserRelation
	{
		public long Id { get; set; }

		public long OwnerId { get; set; }

		public string Name { get; set; }

		public long ContactId { get; set; }

		public bool Enable { get; set; }

		public ChatUserRelationState State { get; set; }

		public long? UserId { get; set; }

		public string Json { get; set; }

		public string Jid { get; set; }

		public string Position { get; set; }

		public string Company { get; set; }

		public DateTime? Timestamp { get; set; }

		public DateTime? HoldTo { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == this) return true;

			if (!(obj is ChatUserRelation other)) return false;

			return this.ContactId == other.ContactId && this.OwnerId == other.OwnerId;
		}

		public override int GetHashCode()
		{
			return $"{this.ContactId}_{this.OwnerId}".GetHashCode();
		}

		public override string ToString()
		{
			return $"{this.OwnerId} - {this.Name}";
		}
	}
}
