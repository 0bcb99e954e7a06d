/*
 * Wraps one WebSocket connection together with the user or device it belongs to, a per-connection
 * call limit and JSON sending. Both Broadcast overloads end in one send path that locks on the
 * socket, so only one frame is written at a time. Increment and Decrement change the shared Count
 * under a private lock. Stop and Dispose both release the socket.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
    public class WebSocketContainer: IDisposable, IWebSocketContainer
    {
        /// <summary>
        /// Frame type used by every send; if it is never set it is Text, the enum's zero value.
        /// </summary>
        public WebSocketMessageType MessageType;
        public WebSocket WebSocket;

        public bool IsBusy;
        public int CurrentCallPerSeconds;
        public DateTime LastSent;
        public int Count;
        public int Seconds;

        private readonly object _sync = new object();

        public WebSocketContainer(WebSocket socket, User obj, int callPerSecond = 24)
        {
            CallPerSecond = callPerSecond;
            WebSocket = socket;
            User = obj;
        }

        /// <summary>
        /// A connection known only by its device (no signed-in user).
        /// </summary>
        public WebSocketContainer(WebSocket socket, User obj, string deviceUid) : this(socket, obj)
        {
            DeviceUid = deviceUid;
        }

        public string DeviceUid { get; }

        public event StopHandler StopEvent;

        public User User { get; set; }

        /// <summary>
        /// Inclusive limit: with the default of 24, a count of 24 still allows a call.
        /// </summary>
        public bool CanCall => CurrentCallPerSeconds <= CallPerSecond;

        public int CallPerSecond { get; set; }
        
        public int Increment()
        {
            lock (_sync)
            {
                CurrentCallPerSeconds = 0;
                LastSent = DateTime.UtcNow;
                CurrentCallPerSeconds += 1;
                // Count changes only inside _sync, here and in Decrement, and the new total is
                // returned to the caller.
                return Interlocked.Increment(ref Count);
            }
        }

        public int Decrement()
        {
            lock (_sync)
            {
                return Interlocked.Decrement(ref Count);
            }
        }

        public void Stop()
        {
            WebSocket?.Dispose();
        }

        public bool Broadcast<T>(T message)
        {
            // Returns false without sending when the socket is not open or the message is null;
            // the byte overload below makes neither check.
            if (WebSocket.State != WebSocketState.Open || message == null)
            {
                return false;
            }

            string serializeObject = JsonConvert.SerializeObject(message);
            byte[] bytes = Encoding.UTF8.GetBytes(serializeObject);
            return Send(bytes);
        }

        private bool Send(byte[] bytes)
        {
            // A WebSocket accepts only one outstanding send, so locking on it makes concurrent
            // broadcasts to this connection wait their turn.
            lock (WebSocket)
            {
                var segment = new ArraySegment<byte>(bytes, 0, bytes.Length);
                WebSocket.SendAsync(segment, MessageType, true, CancellationToken.None).Wait(1000);
                return true;
            }
        }

        public bool Broadcast(byte[] bytes)
        {
            return Send(bytes);
        }

        public bool IsConnected => WebSocket.State == WebSocketState.Open;

        public void Dispose()
        {
            Stop();
        }
    }
}
