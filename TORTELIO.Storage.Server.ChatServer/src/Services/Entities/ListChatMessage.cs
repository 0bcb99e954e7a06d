using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{
	/// <summary>
	/// Lists request and reply: the client may bound the rooms by their last activity; the reply
	/// carries the rooms.
	/// </summary>
	public sealed class ListChatMessage
	{
		public DateTime? StartDate { get; set; }

		public DateTime? EndDate { get; set; }

		public List<ChatRoomShortInfo> Rooms { get; set; }
	}
}
