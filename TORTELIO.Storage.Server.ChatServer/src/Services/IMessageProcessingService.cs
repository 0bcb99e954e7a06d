/*
 * Turns raw bytes received from a TCP client into a ProcessingResponse.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services
{
	public interface IMessageProcessingService
	{
		ProcessingResponse Process (byte [] bytes, TcpChatClientContainer from);
	}
}
