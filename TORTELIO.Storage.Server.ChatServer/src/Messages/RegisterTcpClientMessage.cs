/*
 * Plain data carrier pairing a client Id with a Token string.
 */
namespace TORTELIO.Storage.Server.ChatServer.Messages
{
	public sealed class RegisterTcpClientMessage
	{
		public string Id { get; set; }
		public string Token { get; set; }
	}
}
