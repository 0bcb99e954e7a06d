/*
 * Disposable registry of WebSocket connections looked up by string key. Containers are built from
 * a token or from an existing container, and each is paired with a message processing service.
 * Send addresses a single connection by key, and Stop ends the registry's work.
 */
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
	public interface IWsClientRegistry: IDisposable
	{
		WebSocketContainer Get (string token, WebSocket client, IWsMessageProcessingService messageProcessingService);
				 
				WebSocketContainer Register (WebSocket client, WebSocketContainer webSocketClient, IWsMessageProcessingService messageProcessingService);
				 
				WebSocketContainer Add (WebSocket client, string token, IWsMessageProcessingService messageProcessingService);
				 
				WebSocketContainer Get (string key);
				 
				void Send (string key, byte [] bytes);

				void Stop ();
	}
}
