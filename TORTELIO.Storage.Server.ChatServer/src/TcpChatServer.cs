/*
 * Listens on every local address at the configured port and gives each accepted connection its own
 * task for a one-time handshake. That task reads the first bytes and runs them through the message
 * processing service. It then does one of three things: replies directly, sends the response and
 * closes the socket, or registers the socket with the client registry once a token identifies the
 * user. A successful registration yields a TcpChatClientContainer and is answered with an Ok
 * message that carries the request id. Start blocks the calling thread in its accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.ChatServer
{
    public sealed class TcpChatServer: IDisposable
    {
        private readonly IChatServerSettings _chatServerSettings;
        private readonly ITcpClientRegistry _clientRegistry;
        private readonly IMessageProcessingService _messageProcessingService;
        private readonly ILocalLogger _localLogger;
        private readonly TcpListener _serverSocket;
        private readonly object _sync = new object();
        private bool _isRun;

        public TcpChatServer(IChatServerSettings chatServerSettings, ITcpClientRegistry clientRegistry, IMessageProcessingService messageProcessingService, 
            ILocalLogger localLogger)
        {
            _chatServerSettings = chatServerSettings;
            _clientRegistry = clientRegistry;
            _messageProcessingService = messageProcessingService;
            _localLogger = localLogger;
            _serverSocket = new TcpListener(IPAddress.Any, _chatServerSettings.Port);
            // _isRun starts true, so the first Start runs the accept loop. After Stop, a later
            // Start only sets the flag again and restarts the registry, without re-entering the
            // loop.
            _isRun = true;
        }

        /// <summary>
        /// Start wait for new clients.
        /// </summary>
        public void Start()
        {
            if (!_isRun)
            {
                _isRun = true;
                _clientRegistry.Start();
                return;
            }

            var count = 0;
            _serverSocket.Start();
            _localLogger.Info($"Start chat server {IPAddress.Any}:{_chatServerSettings.Port}");

            Console.WriteLine("Chat Server Started ....");
            count = 0;

            while (_isRun)
            {
                count += 1;
                try
                {
                    // Blocks until a connection arrives, so a cleared flag is seen only after the
                    // next accept returns.
                    var clientSocket = _serverSocket.AcceptTcpClient();
                    Task.Run(() =>
                    {
                    try
                    {
                    var s = clientSocket.GetStream();
                    // These loops spin without sleeping until data arrives and at least 3 bytes
                    // are buffered. The buffer is then sized to whatever is available at that
                    // moment.
                    do { } while (!s.DataAvailable);
                    do { } while (clientSocket.Available < 3);
                    var inBytes = new byte[clientSocket.Available];
                    s.Read(inBytes, 0, clientSocket.Available);
                    // No container is passed, because none exists before the handshake succeeds.
                    var messageProcessingResponse = _messageProcessingService.Process(inBytes,null);
                    switch (messageProcessingResponse.Status)
                    {
                        case ResponseStatus.Ok:
                            // The reply is written, and the task then ends without registering or
                            // closing the socket.
                            s.Write(messageProcessingResponse.Bytes, 0, messageProcessingResponse.Bytes.Length);
                            break;
                        default:
                            // With any other status and no token, the service's response is sent
                            // and the connection closed.
                            if (string.IsNullOrEmpty(messageProcessingResponse.Token))
                            {
                                Send(clientSocket, messageProcessingResponse.Bytes);
                                clientSocket.Close();
                                break;
                            }

                            //user was identified
                            TcpChatClientContainer container;
                            // Clients are served in parallel; the registry takes one add at a time.
                            lock (_sync)
                                container = _clientRegistry.Add(clientSocket, messageProcessingResponse.Token, _messageProcessingService);
                            // A null container means the registry did not take the client; the
                            // client still gets the service's response before the socket is
                            // closed.
                            if (container != null)
                            {
                                var commonChatMessage = new CommonChatMessage { RequestId = messageProcessingResponse.Id, Type = ChatMessageType.Ok };
                                // The service's bytes are replaced by a serialized Ok message
                                // echoing the request id, which the client prints as a successful
                                // auth.
                                messageProcessingResponse.Bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(commonChatMessage));
                                Broadcast(clientSocket, messageProcessingResponse.Bytes);
                                Console.WriteLine(messageProcessingResponse.Id + " Joined chat room " + container.User.Name);
                            }
                            else
                            {
                                Send(clientSocket, messageProcessingResponse.Bytes);
                                clientSocket.Close();
                            }

                            break;
                    }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception);
                    }
                    });
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception);
                }
            }
        }

        public void Stop()
        {
            // The registry is stopped before the flag is cleared; the listener keeps listening
            // until Dispose stops it.
            _clientRegistry.Stop();
            _isRun = false;
        }

        public void Broadcast(TcpClient clientClient, byte[] message)
        {
            Send(clientClient, message);
        }

        private static void Send(TcpClient clientClient, byte[] message)
        {
            if (!clientClient.Connected || message == null)
            {
                return;
            }

            var ns = clientClient.GetStream();
            ns.Write(message, 0, message.Length);
            ns.Flush();
        }
        
        public void Dispose()
        {
            _clientRegistry?.Dispose();
            _serverSocket?.Stop();
        }
    }
}
