/*
 * Defines the serialized shape of a group chat member: an administrator id, a list of member users
 * and a session status, with the member type fixed to Group.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
	[DataContract]
	public class ChatGroup : ChatMember, IIdentifyed
	{
		[DataMember]
		public long AdministratorId { get; set; }

		public ChatMemberType MemberType => ChatMemberType.Group;

		[DataMember]
		public List<ChatUser> Members { get; set; }

		/// <summary>
		/// Has no DataMember attribute, so DataContractSerializer leaves it out of the serialized
		/// group.
		/// </summary>
		public ChatSerializationType SerializationType { get; set; }

		[DataMember]
		public ChatSessionStatus Status { get; set; }
	}
}
