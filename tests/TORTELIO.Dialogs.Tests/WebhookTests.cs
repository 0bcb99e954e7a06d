/*
 * Tests chat webhooks: who may create one, validation of the bot command and outgoing URL,
 * incoming posts identified by a token in the hook URL, and bot commands. A command message leads
 * to a signed call to the host's bot endpoint, and the bot's answer appears as a reply in the
 * chat.
 */
using System.Security.Cryptography;
using System.Text;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class WebhookTests(DialogsHost host)
{
    [Fact]
    public async Task Incoming_posts_and_bot_commands_answer()
    {
        var chats = host.Get<IChatService>();
        var messages = host.Get<IMessageService>();
        var webhooks = host.Get<IWebhookService>();
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Bots", MemberIds = [b.Id] }, default);

        // b is a plain member of the chat, so creating a webhook is forbidden (403).
        await Refusal.Expect(403, () => webhooks.CreateAsync(b, chat.Id, new WebhookRequest { Name = "Mine" }, default));
        await Refusal.Expect(400, () => webhooks.CreateAsync(a, chat.Id, new WebhookRequest { Name = "Bad", Command = "ping", OutgoingUrl = "ftp://x" }, default));
        var hook = await webhooks.CreateAsync(a, chat.Id, new WebhookRequest { Name = "Pinger", Command = "/Ping", OutgoingUrl = host.StorageUrl + "/bot" }, default);
        // The command is stored without its leading slash and in lower case: "/Ping" becomes
        // "ping".
        Assert.Equal("ping", hook.Command);
        // The token is the last segment of the hook URL: for ".../hooks/abc" it is "abc".
        var token = hook.Url[(hook.Url.LastIndexOf('/') + 1)..];

        var posted = await webhooks.PostAsync(token, new WebhookMessageRequest { Text = "build passed" }, default);
        Assert.Equal(("Pinger", a.Id), (posted.BotName, posted.AuthorId));
        await Refusal.Expect(404, () => webhooks.PostAsync("nope", new WebhookMessageRequest { Text = "x" }, default));
        // b can list the hook but gets a null Url, so the token is not shown to b.
        Assert.Null(Assert.Single(await webhooks.GetAsync(b, chat.Id, default)).Url);

        // A command goes to the bot, signed with the webhook token; its answer is posted as a reply.
        var command = await messages.SendAsync(b, DialogsHost.Credentials(b), chat.Id, new SendMessageRequest { Text = "/ping now" }, default);
        // Polls up to 50 times every 200 ms, about 10 seconds, for a message whose ReplyTo is the
        // command.
        MessageDto answer = null;
        for (var i = 0; i < 50 && answer == null; i++)
        {
            await Task.Delay(200);
            answer = (await messages.GetMessagesAsync(b, chat.Id, new MessagesQuery(), default)).FirstOrDefault(m => m.ReplyTo?.Id == command.Id);
        }
        // The bot answered "/ping now" with "pong now", and the reply is posted under the hook's
        // name.
        Assert.Equal(("pong now", "Pinger"), (answer?.Text, answer?.BotName));
        // host.BotCalls records each call to the bot; this picks the one whose JSON body names the
        // command message.
        var call = host.BotCalls.Single(c => c.Body.Contains("\"messageId\":" + command.Id));
        // The expected signature is the lower-case hex HMAC-SHA256 of the raw body, with the
        // token's UTF-8 bytes as the key.
        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(call.Body))).ToLowerInvariant();
        Assert.Equal(signature, call.Signature);
    }
}
