/*
 * Disposable registry of TCP chat clients looked up by string key; Add wraps a client with its
 * token and processor.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace TORTELIO.Storage.Server.ChatServer.Services
{
	public interface ITcpClientRegistry: IDisposable
	{
		TcpChatClientContainer Add (TcpClient client, string token, IMessageProcessingService messageProcessingService);
		
		TcpChatClientContainer Get (string key);
		
		void Send (string key, byte [] bytes);
		
		void Start ();
		
		void Stop ();
	}
}
