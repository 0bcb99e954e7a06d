/*
 * Describes a suggested contact for an owner, with profile fields and access and recommendation
 * type codes. Two recommendations are equal when they share ContactId and OwnerId, whatever their
 * other fields, so sets and dictionaries keep one entry per owner and contact pair.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
	public sealed class ChatUserRecommendation
	{
		public long Id { get; set; }
		
		public long OwnerId { get; set; }
		
		public string Name { get; set; }
		
		public long ContactId { get; set; }
		
		public bool Enable { get; set; }

		public long? UserId { get; set; }

		public string Jid { get; set; }

		public int Type { get; set; }

		public AccessTypes? AccessType { get; set; }

		public int RecommendationType { get; set; }

		public string Position { get; set; }

		public string Company { get; set; }

		public DateTime? BirthDate { get; set; }

		public string Email { get; set; }

		public string PhoneNumbers { get; set; }

		public string Department { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == this) return true;

			if (!(obj is ChatUserRecommendation other)) return false;

			return this.ContactId == other.ContactId && this.OwnerId == other.OwnerId;
		}

		/// <summary>
		/// Hashes the text ContactId_OwnerId, e.g. ContactId 5 and OwnerId 12 give "5_12"; the
		/// underscore keeps this apart from 51 and 2, and the same two keys keep it in step with
		/// Equals.
		/// </summary>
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
