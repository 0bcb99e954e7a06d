/*
 * Holds the message and entity types the chat protocol exchanges: room lists and membership, call
 * checks, sessions, users, geolocation, commands, notifications, message history and encryption
 * key records. Types marked DataContract expose only their DataMember properties to
 * DataContractSerializer, while the unmarked ones are plain property bags. Sessions nest a
 * ChatUser and history entries nest TextMessage lists. SessionKeyItem derives its expiry from its
 * own timestamp instead of storing one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
	using TORTELIO.Storage.Server.Contracts.Chat.Entities;
	using System.Runtime.Serialization;

	/// <summary>
	/// Rooms starts null, since nothing initializes it, so readers must allow for an unset list.
	/// </summary>
	public class ChatRoomData
	{
		[DataMember]
		public List<ChatRoomInfo> Rooms { get; set; }
	}

	public class ChatRoomMember
	{
		public long Id { get; set; }
		public string RoomName { get; set; }
		public string Type { get; set; }
		public string Jid { get; set; }
		public string Description { get; set; }
		public string Avatar { get; set; }
		public string UserLogin { get; set; }
		public bool IsOwner { get; set; }
		/// <summary>
		/// BanUntil is nullable, so a member record can carry no ban time at all.
		/// </summary>
		public DateTime? BanUntil { get; set; }
		public bool IsPushEnabled { get; set; }
	}

	public class CreateChatRoomRequest
	{
		public ChatRoomMember Owner { get; set; }
		/// <summary>
		/// The owner comes as a full member record, while the other members are named only by JID
		/// strings.
		/// </summary>
		public List<string> MembersJid { get; set; }
	}

	public class ChatRoomMembers
	{
		public long RoomId { get; set; }
		public string RoomName { get; set; }
		public string OwnerJid { get; set; }
		public List<string> MembersJid { get; set; }
	}

	/// <summary>
	/// Names both ends of a proposed call by JID.
	/// </summary>
	public class CanCallToRequest
	{
		public string FromJid { get; set; }
		public string ToJid { get; set; }
	}
	
	[DataContract]
	public class ChatSession : IIdentifyed
	{
		[DataMember]
		public long Id { get; set; }

		[DataMember]
		public ChatUser Member { get; set; }

		[DataMember]
		public virtual ChatSessionStatus Status { get; set; }
	}

	public class ChatUser : ChatMember, IIdentifyed
	{
		
		[DataMember]
		public long ImageFileInfoId { get; set; }

		/// <summary>
		/// Computed on every read and always User; with no setter, a deserializer cannot change it.
		/// </summary>
		[DataMember]
		public ChatMemberType MemberType => ChatMemberType.User;

		public ChatSerializationType SerializationType { get; set; }

		[DataMember]
		public ChatSessionStatus Status { get; set; }
	}

	[DataContract]
	public class ChatUserGeolocation
	{
		[DataMember]
		public long ContactId { get; set; }

		[DataMember]
		public decimal Latitide { get; set; }

		[DataMember]
		public decimal Longitude { get; set; }

		[DataMember]
		public string Address { get; set; }

		[DataMember]
		public bool LocationNotAllowed { get; set; }
	}

	[DataContract]
	public class CommandRequest
	{
		/// <summary>
		/// Backing field for ChatCommandType; the property is virtual, so a subclass can replace
		/// both accessors.
		/// </summary>
		private ChatCommandType _chatCommandType;

		[DataMember]
		public virtual ChatCommandType ChatCommandType
		{
			get => _chatCommandType;
			set => _chatCommandType = value;
		}

		[DataMember]
		public string SenderUniqueId { get; set; }
	}

	public class PublicKeyItem
	{
		public string Jid { get; set; }
		public string DeviceId {get;set;}
		public string PublicKey {get;set;}
		public string PublicKeyUuid {get;set;}
		public DateTime DateTime {get;set;}
	}

	public class SessionKeyItem
	{
		public string Jid { get; set; }
		public string PublicKeyUuid { get; set; }
		public string SymKeyUuid { get; set; }
		public string SymKeyValue { get; set; }
		public DateTime DateTime { get; set; }

		/// <summary>
		/// Computed on each read as seven days after DateTime, e.g. a key stamped at noon on day 1
		/// expires at noon on day 8; changing DateTime moves the expiry with it.
		/// </summary>
		public DateTime ExpirationDate => DateTime.AddDays(7);
	}

	[DataContract]
	public class Notification
	{
		[DataMember]
		public virtual NotificationType NotificationType { get; set; }
	}

	[DataContract]
	public class RecepientHistory
	{
		[DataMember]
		public long RecepientId { get; set; }

		[DataMember]
		public List<TextMessage> Messages { get; set; }
	}

	public class SessionKeyRequest
	{
		public string Jid { get; set; }
		public string PublicKeyUuid {get;set;}
		public string SymKeyUuid {get;set;}
		/// <summary>
		/// MessageDate is optional, so a request may carry no message time.
		/// </summary>
		public DateTime? MessageDate {get;set;}
	}

	[DataContract]
	public class TextMessage : IIdentifyed
	{
		[DataMember]
		public long Id { get; set; }

		[DataMember]
		public DateTime SendTime { get; set; }

		[DataMember]
		public long SenderId { get; set; }

		[DataMember]
		public string SenderName { get; set; }

		[DataMember]
		public string Text { get; set; }
	}

	[DataContract]
	public class UnreadMessagesResponse
	{
		public long LastReadMessageId { get; set; }
		public int UnreadMessagesCount { get; set; }
	}
}
