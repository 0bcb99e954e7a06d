/*
 * Checks that events raised by the chat and message services reach a WebSocket registered for a
 * chat member. A real TCP connection over loopback is wrapped as a server WebSocket and a client
 * WebSocket. The server end goes to the connection registry as b's socket, and the test reads
 * envelopes from the client end. The socket is removed in finally, after which the registry must
 * hold none for b.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class EventTests(DialogsHost host)
{
    // A connected pair of WebSockets over loopback TCP: the server end goes to the registry.
    static async Task<(WebSocket Server, WebSocket Client)> SocketPairAsync()
    {
        // Port 0 lets the system pick a free port; the listener stops after its single accept, and
        // the accepted connection stays open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        // The first stream acts as the server side (isServer true) and the second as the client,
        // each with a one-minute keep-alive.
        return (WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.FromMinutes(1)),
            WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.FromMinutes(1)));
    }

    // The next envelope of the given type (earlier events of the new chat may still arrive).
    static async Task<JsonElement> ReceiveAsync(WebSocket socket, string type)
    {
        // Each receive is parsed as one whole JSON envelope of at most 64 KiB.
        var buffer = new byte[64 * 1024];
        // The 20-second limit covers the whole wait, so a missing event ends in cancellation
        // instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            var envelope = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
            if (envelope.GetProperty("type").GetString() == type)
                return envelope;
        }
    }

    [Fact]
    public async Task Notified_events_reach_the_sockets_of_chat_members()
    {
        var chats = host.Get<IChatService>();
        var messages = host.Get<IMessageService>();
        var registry = host.Get<IConnectionRegistry>();
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Live", MemberIds = [b.Id] }, default);

        var (server, client) = await SocketPairAsync();
        // DialogSocket ties the server end to b's user id, which is how the registry finds it for
        // b.
        using var socket = new DialogSocket(b.Id, server);
        registry.Add(socket);
        try
        {
            await chats.TypingAsync(a, chat.Id, default);
            var typing = await ReceiveAsync(client, "typing");
            // The typing event carries the chat id and the id of a, who is typing.
            Assert.Equal((chat.Id, a.Id), (typing.GetProperty("chatId").GetInt64(), typing.GetProperty("userId").GetInt64()));

            var sent = await messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "live!" }, default);
            // Envelopes of other types, such as earlier events of the new chat, are skipped until
            // message.created arrives.
            var created = await ReceiveAsync(client, "message.created");
            Assert.Equal((sent.Id, "live!"), (created.GetProperty("messageId").GetInt64(), created.GetProperty("message").GetProperty("text").GetString()));
        }
        finally
        {
            registry.Remove(socket);
        }
        // Checked after finally so that the removal has taken effect.
        Assert.Empty(registry.Get(b.Id));
    }
}
