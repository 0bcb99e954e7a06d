/*
 * Covers the people service on the shared dialogs host: blocking in a direct chat, chat folders,
 * user settings, statuses and presence. Each test makes fresh users with host.NewUser, so its
 * results do not depend on data left by other tests in the same fixture. Refusals are checked
 * through Refusal.Expect, which compares the status code carried by the thrown DialogsException.
 */
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

/// <summary>
/// Tests in the "dialogs" collection share one DialogsHost, and xUnit does not run them in parallel
/// with each other.
/// </summary>
[Collection("dialogs")]
public sealed class PeopleTests(DialogsHost host)
{
    readonly IPeopleService _people = host.Get<IPeopleService>();

    [Fact]
    public async Task Blocks_close_a_direct_chat_both_ways()
    {
        var chats = host.Get<IChatService>();
        var messages = host.Get<IMessageService>();
        var (a, b) = (host.NewUser(), host.NewUser());
        // The direct chat has a as creator and b as its only other member, so the block set next
        // covers the whole chat.
        var chat = await chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Direct, MemberIds = [b.Id] }, default);

        // Only b blocks a, and b's blocked list then holds exactly a's id.
        await _people.SetBlockedAsync(b, a.Id, true, default);
        Assert.Equal(new[] { a.Id }, await _people.GetBlockedAsync(b, default));
        // The block refuses sends from both sides with 403, not only from the user who was
        // blocked.
        await Refusal.Expect(403, () => messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "hi" }, default));
        await Refusal.Expect(403, () => messages.SendAsync(b, DialogsHost.Credentials(b), chat.Id, new SendMessageRequest { Text = "hi" }, default));
        // A user blocking themself is refused with 400.
        await Refusal.Expect(400, () => _people.SetBlockedAsync(b, b.Id, true, default));

        await _people.SetBlockedAsync(b, a.Id, false, default);
        // Unblocking reopens the chat, and the send returns the message with its text.
        Assert.Equal("hi", (await messages.SendAsync(a, DialogsHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "hi" }, default)).Text);
    }

    [Fact]
    public async Task Folders_settings_status_and_presence()
    {
        var (a, b, c) = (host.NewUser(), host.NewUser(), host.NewUser());
        var work = await _people.CreateFolderAsync(a, new FolderRequest { Title = "Work", IncludeGroups = true }, default);
        // Duplicate chat ids are dropped while their order is kept: [1, 1, 2] comes back as [1,
        // 2].
        var home = await _people.CreateFolderAsync(a, new FolderRequest { Title = "Home", ChatIds = [1, 1, 2] }, default);
        Assert.Equal(new long[] { 1, 2 }, home.ChatIds);
        // A folder with a title but no chats and no include flag is refused with 400.
        await Refusal.Expect(400, () => _people.CreateFolderAsync(a, new FolderRequest { Title = "Empty" }, default));
        // Another user's folder is reported as not found (404), not as forbidden.
        await Refusal.Expect(404, () => _people.DeleteFolderAsync(b, work.Id, default));
        await _people.ReorderFoldersAsync(a, new FolderOrderRequest { FolderIds = [home.Id, work.Id] }, default);
        Assert.Equal(new[] { "Home", "Work" }, (await _people.GetFoldersAsync(a, default)).Select(f => f.Title));

        // Out-of-range settings are normalized on save, and the returned DTO shows it: DndFrom
        // 1500 comes back as 1439 and DndDays 255 as 127.
        var settings = await _people.SaveSettingsAsync(a, new UserSettingsDto { DndEnabled = true, DndFrom = 1500, DndTo = 420, DndDays = 255, ShowLastSeen = true }, default);
        Assert.Equal((1439, 127), (settings.DndFrom, settings.DndDays));
        // The status lasts three days, so it is still active when presence is read below.
        await _people.SetStatusAsync(b, new UserStatusRequest { Emoji = "🌴", Text = "On holiday", Until = DateTime.UtcNow.AddDays(3) }, default);

        // a is online now, b has a status, c is in a meeting in the storage calendar.
        await _people.TouchAsync(a.Id, default);
        // host.Meetings is keyed by user id; c gets a meeting time 30 minutes from now.
        host.Meetings[c.Id] = DateTime.UtcNow.AddMinutes(30);
        var presence = (await _people.GetPresenceAsync(DialogsHost.Credentials(a), [a.Id, b.Id, c.Id], default)).ToDictionary(p => p.UserId);
        Assert.True(presence[a.Id].IsOnline);
        Assert.Equal("On holiday", presence[b.Id].StatusText);
        // c has no status of its own, so this text comes from the calendar entry.
        Assert.Equal("На встрече", presence[c.Id].StatusText);
        // The second read shows that the settings were stored, not only echoed back by
        // SaveSettingsAsync.
        Assert.True(settings.DndEnabled && (await _people.GetSettingsAsync(a, default)).DndEnabled);
    }
}
