/*
 * Wraps one TcpClient and its User and serves that connection on a background loop that starts as
 * soon as the object is built. Each pass reads the bytes that have arrived and hands them, with
 * this container, to the message processing service. The returned bytes are written back to the
 * same client. The loop stops when the peer disconnects, a read returns zero bytes, the connection
 * is reset, or Stop clears _isRun.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.ChatServer
{
    public sealed class TcpChatClientContainer
    {
        private readonly IMessageProcessingService _messageProcessingService;
        private bool _isRun;
        private Task? _mainTask;

        public User User { get; }

        public TcpClient Client { get; }

        public TcpChatClientContainer(TcpClient client, User user, IMessageProcessingService messageProcessingService)
        {
            _messageProcessingService = messageProcessingService;
            User = user;
            Client = client;
            // Building the container already starts reading. Start is guarded by _isRun, so
            // calling it again does not start a second loop.
            Start();
        }

        public bool Connected => Client.Connected;

        private void Process()
        {
            var count = 0;
            while (_isRun)
            {
                try
                {
                    count += 1;
                    var clientClient = Client;
                    if (!clientClient.Connected)
                    {
                        _isRun = false;
                        break;
                    }

                    var ns = clientClient.GetStream();
                    // Each pass uses a fresh buffer of ReceiveBufferSize bytes. One Read may hold
                    // part of a message or several messages, since TCP keeps no message
                    // boundaries.
                    var inBytes = new byte[clientClient.ReceiveBufferSize];
                    var read = ns.Read(inBytes, 0, clientClient.ReceiveBufferSize);
                    if (read == 0)
                    {
                        _isRun = false;
                        break;
                    }

                    // Trims the buffer to the bytes actually read, e.g. 40 of 8192, so the service
                    // sees only received data.
                    Array.Resize(ref inBytes, read);
                    // A chunk whose first byte is zero is skipped without processing.
                    if (inBytes.Length == 0 || inBytes[0] == 0)
                        continue;

                    var t = _messageProcessingService.Process(inBytes, this);
                    // The response goes back only to this connection.
                    Broadcast(t.Bytes);
                }
                catch (SocketException exception)
                {
                    // Only a reset ends the loop; other socket errors are logged and the read is
                    // tried again.
                    if (exception.ErrorCode == (int)SocketError.ConnectionReset)
                    {
                        _isRun = false;
                    }

                    Console.WriteLine(exception.ToString());
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                }
            }
        }

        public void Start()
        {
            if (!_isRun)
            {
                _isRun = true;
                _mainTask = Task.Factory.StartNew(Process);
            }
        }

        public void Stop()
        {
            // This only clears the flag. A loop blocked in Read waits until data arrives or the
            // peer disconnects.
            _isRun = false;
            _mainTask = null;
        }

        public void Broadcast(byte[] message)
        {
            Send(Client, message);
        }

        private static void Send(TcpClient clientClient, byte[] message)
        {
            // The write is skipped when the client has disconnected or there is nothing to send.
            if (!clientClient.Connected || message == null)
            {
                return;
            }

            var ns = clientClient.GetStream();
            ns.Write(message, 0, message.Length);
            ns.Flush();
        }
    }
}
