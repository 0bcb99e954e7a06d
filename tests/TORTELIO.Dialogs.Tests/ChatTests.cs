/*
 * Tests chat behaviour through the dialogs services resolved from the shared host. It covers group
 * roles and settings, the reuse of direct and saved chats, and read, delivered and cleared-history
 * state. Every test makes fresh users with NewUser, which the stub storage server answers for, and
 * passes their credentials where a call needs the caller's user record.
 */
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class ChatTests(DialogsHost host)
{
    readonly IChatService _chats = host.Get<IChatService>();
    readonly IMessageService _messages = host.Get<IMessageService>();

    [Fact]
    public async Task Group_members_roles_settings_and_leave()
    {
        var (owner, member, outsider) = (host.NewUser(), host.NewUser(), host.NewUser());
        // The title is given with spaces around it; the created chat shows it trimmed, with the
        // creator as owner.
        var chat = await _chats.CreateChatAsync(owner, DialogsHost.Credentials(owner),
            new CreateChatRequest { Type = ChatType.Group, Title = " Team ", MemberIds = [member.Id] }, default);
        Assert.Equal("Team", chat.Title);
        Assert.Equal(MemberRole.Owner, chat.Role);
        // Member ids are compared after Order, as their order in the result is not asserted.
        Assert.Equal(new[] { owner.Id, member.Id }.Order(), chat.MemberIds.Order());

        // A plain member may not rename; the owner makes him admin, then he may.
        await Refusal.Expect(403, () => _chats.UpdateChatAsync(member, chat.Id, new UpdateChatRequest { Title = "Mine" }, default));
        await _chats.SetMemberRoleAsync(owner, chat.Id, member.Id, new MemberRoleRequest { Role = MemberRole.Admin }, default);
        Assert.Equal("Renamed", (await _chats.UpdateChatAsync(member, chat.Id, new UpdateChatRequest { Title = "Renamed", IsForum = true }, default)).Title);
        await Refusal.Expect(404, () => _chats.GetChatAsync(outsider, chat.Id, default));
        // The new user belongs to customer 8 while the owner has the NewUser default of 7, and
        // adding a member across customers gives 400.
        await Refusal.Expect(400, () => _chats.AddMembersAsync(owner, DialogsHost.Credentials(owner), chat.Id,
            new MembersRequest { UserIds = [host.NewUser(customerId: 8).Id] }, default));

        // MutedUntil lies one hour ahead, so the mute is still in force when the chat is read
        // back.
        var until = DateTime.UtcNow.AddHours(1);
        await _chats.UpdateSettingsAsync(member, chat.Id, new MemberSettingsRequest { IsMuted = true, MutedUntil = until, IsPinned = true }, default);
        await _chats.SetDraftAsync(member, chat.Id, new DraftRequest { Text = "half a thought" }, default);
        var seen = await _chats.GetChatAsync(member, chat.Id, default);
        // IsForum comes from the admin's earlier rename, while mute and pin are the member's own
        // settings.
        Assert.True(seen.IsMuted && seen.IsPinned && seen.IsForum);
        Assert.Equal("half a thought", seen.Draft);

        // The owner leaves: the admin becomes owner.
        await _chats.LeaveChatAsync(owner, chat.Id, default);
        // The member was made admin above, so after the owner leaves he reads the chat as owner,
        // and the former owner gets 404.
        Assert.Equal(MemberRole.Owner, (await _chats.GetChatAsync(member, chat.Id, default)).Role);
        await Refusal.Expect(404, () => _chats.GetChatAsync(owner, chat.Id, default));
    }

    [Fact]
    public async Task Direct_and_saved_chats_are_found_again()
    {
        var (a, b) = (host.NewUser(), host.NewUser());
        var direct = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Direct, MemberIds = [b.Id] }, default);
        // b asks for a direct chat with a from the other side and receives the same chat, so a
        // direct pair is found in either direction.
        var again = await _chats.CreateChatAsync(b, DialogsHost.Credentials(b), new CreateChatRequest { Type = ChatType.Direct, MemberIds = [a.Id] }, default);
        Assert.Equal(direct.Id, again.Id);
        Assert.Equal(ChatType.Direct, again.Type);
        // A direct chat cannot be left and gives 400.
        await Refusal.Expect(400, () => _chats.LeaveChatAsync(a, direct.Id, default));

        var saved = await _chats.GetOrCreateSavedAsync(a, default);
        // Calling GetOrCreateSavedAsync twice for the same user returns the same chat id.
        Assert.Equal(saved.Id, (await _chats.GetOrCreateSavedAsync(a, default)).Id);
        Assert.Equal(ChatType.Saved, saved.Type);
    }

    [Fact]
    public async Task Read_delivered_and_cleared_history()
    {
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Marks", MemberIds = [b.Id] }, default);
        var first = await _messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "one" }, default);
        var second = await _messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "two" }, default);
        // b has read neither of a's two messages yet.
        Assert.Equal(2, (await _chats.GetChatAsync(b, chat.Id, default)).UnreadCount);

        // Delivery is marked up to the second message but reading only up to the first, so the
        // second is delivered yet unread: the unread count drops to 1, and a sees first as the
        // others' last read.
        await _chats.MarkDeliveredAsync(b, new DeliveredRequest { Items = [new DeliveredItem { ChatId = chat.Id, MessageId = second.Id }] }, default);
        await _chats.MarkReadAsync(b, chat.Id, new ReadRequest { MessageId = first.Id }, default);
        var readers = await _messages.GetReadersAsync(a, second.Id, default);
        // DeliveredUserIds holds b alone; the sender is not listed.
        Assert.Equal(new[] { b.Id }, readers.DeliveredUserIds);
        Assert.Equal(1, (await _chats.GetChatAsync(b, chat.Id, default)).UnreadCount);
        Assert.Equal(first.Id, (await _chats.GetChatAsync(a, chat.Id, default)).OthersLastReadMessageId);

        await _chats.ClearHistoryAsync(b, chat.Id, default);
        // Clearing history hides the messages only for b, while a still sees both.
        Assert.Empty(await _messages.GetMessagesAsync(b, chat.Id, new MessagesQuery(), default));
        Assert.Equal(2, (await _messages.GetMessagesAsync(a, chat.Id, new MessagesQuery(), default)).Count);
    }
}
