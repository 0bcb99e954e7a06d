/*
 * Contract for document collaboration over WebSocket connections. Each operation takes the
 * sender's container and a document message, and only OpenDocument returns a message to the
 * caller.
 */
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.ChatServer.Web;

namespace TORTELIO.Storage.Server.ChatServer.Services
{

public interface IDocumentSyncService
{
	void SendNotify(WebSocketContainer container, WsDocumentMessage documentMessage);
		WsDocumentMessage OpenDocument(WebSocketContainer container, WsDocumentMessage documentMessage);
		void CloseDocument(WebSocketContainer container, WsDocumentMessage documentMessage);
		void Changed(WebSocketContainer container, WsDocumentMessage message);
}
}
