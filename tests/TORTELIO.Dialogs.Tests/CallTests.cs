/*
 * Tests the call services of the dialogs host, resolved straight from its service container. One
 * test covers a direct call that rings, is accepted and then ended; the other covers guest links,
 * invites and recording in a group chat. Claims checks each room token's signature against the
 * test secret before reading its payload, so a token signed with any other key fails the test.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class CallTests(DialogsHost host)
{
    readonly IChatService _chats = host.Get<IChatService>();
    readonly ICallService _calls = host.Get<ICallService>();
    readonly ICallExtrasService _extras = host.Get<ICallExtrasService>();

    // The room token is an HS256 JWT signed with the API secret; returns its claims.
    static JsonElement Claims(string token)
    {
        // A JWT has three dot-separated base64url parts (header, payload, signature), and the
        // signature covers the first two joined by a dot.
        var parts = token.Split('.');
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(DialogsHost.LiveKitSecret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        // base64url is base64 with '+' and '/' turned into '-' and '_' and without padding, so the
        // computed HMAC is converted that way before comparing it with the third part.
        Assert.Equal(Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_'), parts[2]);
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four: a 22-character payload gets (4 - 22 % 4) % 4
        // = 2 '=' signs, and a 24-character one gets none.
        return JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))).RootElement;
    }

    [Fact]
    public async Task Direct_call_rings_is_accepted_and_ended()
    {
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Direct, MemberIds = [b.Id] }, default);

        var caller = await _calls.JoinAsync(a, chat.Id, new CallRequest { Notify = true, IsVideo = true }, default);
        var claims = Claims(caller.Token);
        // The token's room is "chat-" plus the chat id, and its issuer is the API key.
        Assert.Equal(("chat-" + chat.Id, DialogsHost.LiveKitKey), (claims.GetProperty("video").GetProperty("room").GetString(), claims.GetProperty("iss").GetString()));
        // sub is the user id followed by '#' and more text, so only its start is checked.
        Assert.StartsWith(a.Id + "#", claims.GetProperty("sub").GetString());

        // The caller cannot accept its own call and gets 400, while the other member's accept
        // returns the same room.
        await Refusal.Expect(400, () => _calls.AcceptAsync(a, caller.CallId.Value, default));
        var callee = await _calls.AcceptAsync(b, caller.CallId.Value, default);
        Assert.Equal(caller.Room, callee.Room);
        await _calls.EndAsync(b, caller.CallId.Value, default);

        var call = Assert.Single(await _calls.GetHistoryAsync(a, null, 10, default), h => h.CallId == caller.CallId);
        Assert.Equal(CallStatus.Ended, call.Call.Status);
        Assert.True(call.Call.IsVideo);
        // A user outside the chat gets 404 for the call, not 403.
        await Refusal.Expect(404, () => _calls.AcceptAsync(host.NewUser(), caller.CallId.Value, default));
    }

    [Fact]
    public async Task Guest_links_and_invites()
    {
        var (a, b, outsider) = (host.NewUser(), host.NewUser(), host.NewUser());
        var chat = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Meet", MemberIds = [b.Id] }, default);

        var link = await _extras.CreateGuestLinkAsync(a, chat.Id, default);
        // The link URL is the configured GuestUrl with {code} replaced by the link code.
        Assert.Equal("http://127.0.0.1/call/" + link.Code, link.Url);
        var guest = await _extras.JoinAsGuestAsync(link.Code, " Ann ", default);
        // The given name is trimmed and receives the guest suffix shown in the expected text, both
        // in the reply and in the token's name claim.
        Assert.Equal(("chat-" + chat.Id, "Ann (гость)"), (guest.Room, guest.Name));
        Assert.Equal("Ann (гость)", Claims(guest.Token).GetProperty("name").GetString());
        // An unknown code gives 404, and so does a link request from a user who is not in the
        // chat.
        await Refusal.Expect(404, () => _extras.JoinAsGuestAsync("0123456789abcdef", "Bob", default));
        await Refusal.Expect(404, () => _extras.CreateGuestLinkAsync(outsider, chat.Id, default));

        await _extras.InviteAsync(a, chat.Id, new CallInviteRequest { UserIds = [b.Id] }, default);
        // Invites are limited to chat members: inviting b passes, while inviting the outsider
        // gives 400.
        await Refusal.Expect(400, () => _extras.InviteAsync(a, chat.Id, new CallInviteRequest { UserIds = [outsider.Id] }, default));
        // Recording needs Dialogs:LiveKit:RecordingsPath, not set here.
        await Refusal.Expect(400, () => _extras.StartRecordingAsync(a, chat.Id, default));
    }
}
