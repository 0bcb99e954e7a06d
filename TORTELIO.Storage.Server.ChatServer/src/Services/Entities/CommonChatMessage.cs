/*
 * Data shapes for the chat envelope exchanged with clients. CommonChatMessage pairs a RequestId
 * and a Type tag with optional payload sections (auth, bind, history, list, document, content,
 * error), and each section stays null unless set. The nested types only hold fields; the one piece
 * of logic is the fixed Type on ErrorChatMessage.
 */
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{

public class CommonChatMessage
{ 
		public string RequestId { get; set; }
        public ChatMessageType Type { get; set; }
        public AuthChatMessage Auth { get; set; }
        public BindChatMessage Bind { get; set; }
        public HistoryChatMessageRequest History { get; set; }
        public ListChatMessage List { get; set; }
		public WsDocumentMessage DocumentMessage { get; set; }
        public ContentChatMessage Message { get; set; }
        public ErrorChatMessage Error { get; set; }
	}
	
	public sealed class BindChatMessage
	{
		public string ClientToken { get; set; }
	}
	
	
	public sealed class ErrorChatMessage
	{
		/// <summary>
		/// Computed and without a setter, so every error reports BadRequest and deserialization
		/// cannot change it.
		/// </summary>
		public ChatMessageType Type => ChatMessageType.BadRequest;
		public string Error { get; set; }
	}
	
	public sealed class ContentChatMessage
	{
		public long Id { get; set; }
		public string ChatId { get; set; }
		public string FromJid { get; set; }
		public string Text { get; set; }
		public DateTime Date { get; set; }
		public ChatContentType Type { get; set; }
		public ChatMessageStatus Status { get; set; }
		public string InternalId { get; set; }
	}
	
	public class HistoryChatMessageRequest
	{
		public string ChatId { get; set; }
		
		public int Offset { get; set; }
		
		/// <summary>
		/// Nullable, so an absent size can be told apart from zero.
		/// </summary>
		public int? Size { get; set; }
		
		public List<ContentChatMessage> Messages { get; set; }
	}
	
	public sealed class WsDocumentMessage
	{
		public long DocumentId { get; set; }
		
		public string Name { get; set; }
		
		public string Base64 { get; set; }
		
		/// <summary>
		/// Typed as object, so consumers must check its runtime type before using it.
		/// </summary>
		public object Action { get; set; }
		
		public List<UserShortDocumentNotification> Users { get; set; }
		
		/// <summary>
		/// A single sender entry, kept separate from the Users list.
		/// </summary>
		public UserShortDocumentNotification FromUser { get; set; }
	}
	
	public sealed class UserShortDocumentNotification
	{
		public long Id { get; set; }
		
		public string Name { get; set; }
	}
}
