/*
 * Connects to a chat server on the local machine, sends an auth message and prints every JSON
 * message that comes back. Start connects synchronously, starts GetMessage on a background task,
 * then sends the serialized auth request. Stop clears _isRun, closes the socket and drops the
 * references, which ends the reading loop. The loop keeps one JsonTextReader across passes so that
 * values arriving one after another on the stream are read in turn. After any exception it throws
 * that reader away, so the next pass builds a fresh one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;

namespace TORTELIO.Storage.Server.ChatServer
{
    public sealed class TcpChatClient: IDisposable
    {
        private readonly IChatServerSettings _chatServerSettings;
        private TcpClient? _clientSocket;
        private bool _isRun;
        private Task? _processingThread;

        public TcpChatClient(IChatServerSettings chatServerSettings)
        {
            _chatServerSettings = chatServerSettings;
            _clientSocket = new TcpClient();
        }

        public void Start()
        {
            _isRun = true;
            Console.WriteLine("Conected to Chat Server ...");
            _clientSocket?.Connect("127.0.0.1", _chatServerSettings.Port);
            var message = new CommonChatMessage { Type = ChatMessageType.Auth, Auth = new AuthChatMessage { ClientToken = "" } };
            // The reader task starts before the auth message goes out, so the server's Ok or
            // Unauthorized reply is picked up.
            _processingThread = Task.Factory.StartNew(GetMessage);
            Send(JsonConvert.SerializeObject(message));
        }

        private void Send(string authMessage)
        {
            var ns = _clientSocket?.GetStream();
            var outStream = Encoding.UTF8.GetBytes(authMessage);
            ns?.Write(outStream, 0, outStream.Length);
            ns?.Flush();
        }

        private void GetMessage()
        {
            JsonTextReader? reader = null;
            while (_isRun)
            {
                if (_clientSocket != null && _clientSocket.Connected)
                {
                    try
                    {
                        var s = _clientSocket.GetStream();
                        // SupportMultipleContent lets one reader return successive top-level JSON
                        // values from the same stream. The ??= keeps the reader and its buffered
                        // input from one pass to the next.
                        reader ??= new JsonTextReader(new StreamReader(s, Encoding.UTF8)) { SupportMultipleContent = true };
                        // False means no further token could be read; the loop waits half a second
                        // and tries again.
                        if (!reader.Read())
                        {
                            Thread.Sleep(500);
                            continue;
                        }

                        // Deserialize continues from the token Read just consumed, so each pass
                        // takes one whole CommonChatMessage.
                        var message = JsonSerializer.CreateDefault().Deserialize<CommonChatMessage>(reader);
                        if (message != null)
                        {
                            switch (message.Type)
                            {
                                case ChatMessageType.Ok:
                                    Console.WriteLine("Success auth");
                                    var ns = _clientSocket.GetStream();
                                    break;
                                case ChatMessageType.Unauthorized:
                                    Console.WriteLine("Reject auth");
                                    break;
                                case ChatMessageType.Receive:
                                    Console.WriteLine("To:" + message.Message?.ChatId + " MessageRequest:" + message.Message?.Text);
                                    break;
                            }

                            // Every deserialized message, whatever its type, is also echoed as
                            // JSON.
                            Log(message);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Clearing the reader forces a new one on the next pass and discards any
                        // partly buffered input.
                        reader = null;
                        Console.WriteLine(exception);
                    }
                }
            }
        }

        private void Log(CommonChatMessage? message)
        {
            if (message != null)
            {
                Console.WriteLine(JsonConvert.SerializeObject(message));
            }
        }

        public void Stop()
        {
            // The flag is cleared before the socket is closed, so the loop exits once its current
            // pass ends.
            _isRun = false;
            _clientSocket?.Close();
            _processingThread = null;
            _clientSocket = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
