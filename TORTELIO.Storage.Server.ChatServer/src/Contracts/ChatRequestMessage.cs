/*
 * Request data shapes: every request carries a string Id, and ChatRequestMessage wraps an optional
 * auth token section and an optional chat message section, either of which may be null.
 */
namespace TORTELIO.Storage.Server.ChatServer.Contracts
{
	public abstract class RequestMessageBase
	{
		public string Id { get; set; }
	}
	
	public sealed class ChatRequestMessage: RequestMessageBase
	{
		public AuthRequestMessage Auth { get; set; }
		public ChatMessageRequest MessageRequest { get; set; }
	}
	
	public sealed class AuthRequestMessage : RequestMessageBase
	{
		public string Token { get; set; }
	}
	
	public sealed class ChatMessageRequest : RequestMessageBase
	{
		public string From { get; set; }
		public string To { get; set; }
		public string ChatId { get; set; }
		public string Text { get; set; }
	}
}
