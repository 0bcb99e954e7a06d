/*
 * Reads one complete WebSocket message, which may arrive as several frames, into a single byte
 * array, blocking on each receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
    public static class SocketExt
    {
        public static byte[] ReadBytes(this WebSocket clientSocket, int receiveBufferSize = 2 * 1024)
        {
            WebSocketCloseStatus? status;
            // Always reads in 2 KB chunks, because this overload passes a fixed size instead of
            // its receiveBufferSize argument.
            return ReadBytes(clientSocket, out status, 2 * 1024);
        }

        public static byte[] ReadBytes(this WebSocket clientSocket, out WebSocketCloseStatus? status, int receiveBufferSize = 2 * 1024)
        {
            status = null;
            var data = new List<byte>(receiveBufferSize);
            WebSocketReceiveResult? result = null;
            do
            {
                // Each frame gets a new buffer, and only its first result.Count bytes are kept.
                // For example, a 5000-byte message read with 2048-byte buffers may arrive as 2048
                // + 2048 + 904.
                var buffer = WebSocket.CreateClientBuffer(receiveBufferSize, receiveBufferSize);
                var webSocketReceiveResult = clientSocket.ReceiveAsync(buffer, CancellationToken.None);
                // Wait blocks the calling thread until the asynchronous receive completes.
                webSocketReceiveResult.Wait();
                result = webSocketReceiveResult.Result;
                if (result.EndOfMessage)
                {
                    data.AddRange(buffer.ToArray().Take(result.Count));
                }
                else
                {
                    data.AddRange(buffer.ToArray().Take(result.Count));
                }

                // A close frame's status is handed back to the caller through the out parameter.
                if (result.CloseStatus != null)
                {
        			status = result.CloseStatus;
                }
            }
            while (!result.EndOfMessage);

            return data.ToArray();
        }
    }
}
