using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
	/// <summary>
	/// One path takes an already-parsed envelope and the other takes raw bytes. Both carry the
	/// caller's auth cookie.
	/// </summary>
	public interface IWsMessageProcessingService
	{
		ProcessingResponse Process (CommonChatMessage message, WebSocketContainer from, string authCookie);
		ProcessingResponse Process (byte [] bytes, WebSocketContainer from, string authCookie = null);

		/// <summary>
		/// The envelope in a received buffer (UTF-8 JSON, zero bytes after it ignored); an empty one
		/// when the buffer holds none.
		/// </summary>
		CommonChatMessage GetMessage (byte [] bytes);
	}
}
