/*
 * Tests message features through the dialogs services. One test covers sending, replies, threads,
 * reactions, pins, edits, search, the unread summary and deletion in a group. Another checks who
 * may post in a channel, and the last covers forwarding, link media and forum topics. GroupAsync
 * gives each test two new users and a chat titled Talk of the chosen type, created by the first
 * with the second as member.
 */
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class MessageTests(DialogsHost host)
{
    readonly IChatService _chats = host.Get<IChatService>();
    readonly IMessageService _messages = host.Get<IMessageService>();

    async Task<(DialogsUser A, DialogsUser B, ChatDto Chat)> GroupAsync(ChatType type = ChatType.Group)
    {
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = type, Title = "Talk", MemberIds = [b.Id] }, default);
        return (a, b, chat);
    }

    [Fact]
    public async Task Send_reply_thread_react_pin_edit_search_and_delete()
    {
        var (a, b, chat) = await GroupAsync();
        // The search word includes a's id, so only this test's message matches it in a database
        // shared across runs.
        var word = "zebra" + a.Id;
        var root = await _messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "hello " + word + " see https://example.test/x" }, default);
        var reply = await _messages.SendAsync(b, DialogsHost.Credentials(b), chat.Id,
            new SendMessageRequest { Text = "hi @a", ReplyToId = root.Id, MentionIds = [a.Id, 999] }, default);
        Assert.Equal(root.Id, reply.ReplyTo.Id);
        Assert.Equal(new[] { a.Id }, reply.MentionIds);
        // This thread reply gives the root a ThreadReplyCount of 1, as checked on the pin result
        // below.
        await _messages.SendAsync(b, DialogsHost.Credentials(b), chat.Id, new SendMessageRequest { Text = "in thread", ThreadRootId = root.Id }, default);

        await _messages.AddReactionAsync(b, root.Id, new ReactionRequest { Emoji = "👍" }, default);
        var pinned = await _messages.SetPinnedAsync(a, root.Id, true, default);
        Assert.True(pinned.IsPinned);
        // The pin result carries the reaction with b as its only user, together with the one
        // thread reply.
        Assert.Equal(new[] { b.Id }, Assert.Single(pinned.Reactions).UserIds);
        Assert.Equal(1, pinned.ThreadReplyCount);
        Assert.Equal(root.Id, Assert.Single(await _messages.GetPinnedAsync(b, chat.Id, default)).Id);

        // Only the author may edit: b gets 403, and a's edit sets EditedAt.
        await Refusal.Expect(403, () => _messages.EditAsync(b, root.Id, new EditMessageRequest { Text = "not mine" }, default));
        Assert.NotNull((await _messages.EditAsync(a, root.Id, new EditMessageRequest { Text = "hello again " + word }, default)).EditedAt);
        // Searching as b finds the edited root by the word, with the chat title and type attached.
        var found = Assert.Single(await _messages.SearchAsync(b, word, null, default));
        Assert.Equal(("Talk", ChatType.Group), (found.ChatTitle, found.ChatType));

        var unread = await _messages.GetUnreadAsync(a, DialogsHost.Credentials(a), default);
        var mine = Assert.Single(unread.Chats, c => c.ChatId == chat.Id);
        // b's reply mentioned a, and b wrote last, named in the stub storage server's "User " plus
        // id form.
        Assert.True(mine.HasMention);
        Assert.Equal("User " + b.Id, mine.LastAuthorName);

        // Another member's message may be deleted only by an admin of a group.
        await Refusal.Expect(403, () => _messages.DeleteAsync(b, root.Id, default));
        // a created the group, so deleting b's reply is allowed; the reply stays in the page,
        // marked IsDeleted.
        await _messages.DeleteAsync(a, reply.Id, default);
        var page = await _messages.GetMessagesAsync(a, chat.Id, new MessagesQuery(), default);
        Assert.True(page.Single(m => m.Id == reply.Id).IsDeleted);
    }

    [Fact]
    public async Task Non_member_and_channel_member_may_not_post()
    {
        var (a, b, channel) = await GroupAsync(ChatType.Channel);
        var outsider = host.NewUser();
        // A non-member gets 404, a plain channel member 403, and text of only spaces 400.
        await Refusal.Expect(404, () => _messages.SendAsync(outsider, DialogsHost.Credentials(outsider), channel.Id, new SendMessageRequest { Text = "let me in" }, default));
        await Refusal.Expect(403, () => _messages.SendAsync(b, DialogsHost.Credentials(b), channel.Id, new SendMessageRequest { Text = "me too" }, default));
        await Refusal.Expect(400, () => _messages.SendAsync(a, DialogsHost.Credentials(a), channel.Id, new SendMessageRequest { Text = "  " }, default));
        var post = await _messages.SendAsync(a, DialogsHost.Credentials(a), channel.Id, new SendMessageRequest { Text = "news" }, default);
        // Comments under a post stay open to every member.
        Assert.Equal(post.Id, (await _messages.SendAsync(b, DialogsHost.Credentials(b), channel.Id, new SendMessageRequest { Text = "nice", ThreadRootId = post.Id }, default)).ThreadRootId);
    }

    [Fact]
    public async Task Forward_topics_and_media_links()
    {
        var (a, b, chat) = await GroupAsync();
        // The second group is created by c, and a is added to it so that a may forward into it.
        var (c, _, other) = await GroupAsync();
        await _chats.AddMembersAsync(c, DialogsHost.Credentials(c), other.Id, new MembersRequest { UserIds = [a.Id] }, default);
        var source = await _messages.SendAsync(b, DialogsHost.Credentials(b), chat.Id, new SendMessageRequest { Text = "read https://example.test/doc" }, default);

        var copy = Assert.Single(await _messages.ForwardAsync(a, DialogsHost.Credentials(a), new ForwardMessagesRequest { MessageIds = [source.Id], ChatIds = [other.Id] }, default));
        // The copy keeps the source text and names b, the source's author, as the forwarded-from
        // author.
        Assert.Equal((other.Id, b.Id, source.Text), (copy.ChatId, copy.ForwardedFromAuthorId.Value, copy.Text));

        var links = await _messages.GetMediaAsync(a, chat.Id, new MediaQuery { Kind = MediaKind.Links }, default);
        // The link is taken from the message text itself.
        Assert.Equal(new[] { "https://example.test/doc" }, Assert.Single(links).Urls);
        Assert.Equal(1, (await _messages.GetMediaSummaryAsync(a, chat.Id, default)).Links);

        // Topics need a forum chat, so creating one gives 400 until IsForum is set.
        await Refusal.Expect(400, () => _messages.CreateTopicAsync(a, chat.Id, "Plans", default));
        await _chats.UpdateChatAsync(a, chat.Id, new UpdateChatRequest { Title = "Talk", IsForum = true }, default);
        Assert.Equal(MessageKind.Topic, (await _messages.CreateTopicAsync(a, chat.Id, "Plans", default)).Kind);
    }
}
