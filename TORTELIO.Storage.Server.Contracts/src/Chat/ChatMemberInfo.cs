/*
 * Pairs a chat member with its unread message count and the id of the last message read, all
 * serialized as data members.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
	[DataContract]
	public class ChatMemberInfo
	{
		[DataMember]
		public ChatMember Member { get; set; }
		
		[DataMember]
		public int UnreadCount { get; set; }
		
		[DataMember]
		public long LastReadMessageId {get; set; }
	}
}
