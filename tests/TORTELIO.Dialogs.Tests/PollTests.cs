/*
 * Checks the poll service in a group chat: option checks, single-option voting with voters shown,
 * closing by the creator only, and hiding the poll from users outside the chat.
 */
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Tests;

[Collection("dialogs")]
public sealed class PollTests(DialogsHost host)
{
    [Fact]
    public async Task Create_vote_and_close()
    {
        var chats = host.Get<IChatService>();
        var polls = host.Get<IPollService>();
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Lunch", MemberIds = [b.Id] }, default);

        // "Cafe" and " cafe " count as the same option once trimmed and compared without case, so
        // the request is refused with 400.
        await Refusal.Expect(400, () => polls.CreateAsync(a, chat.Id, new CreatePollRequest { Question = "Where?", Options = ["Cafe", " cafe "] }, default));
        // The poll is posted as a chat message of kind Poll. It is not anonymous, so voter ids are
        // returned.
        var message = await polls.CreateAsync(a, chat.Id, new CreatePollRequest { Question = "Where?", Options = ["Cafe", "Canteen", "Park"], IsAnonymous = false }, default);
        Assert.Equal(MessageKind.Poll, message.Kind);
        var options = message.Poll.Options;

        // This poll takes one option per vote, so a vote naming two is refused with 400.
        await Refusal.Expect(400, () => polls.VoteAsync(b, message.Id, new VoteRequest { OptionIds = [options[0].Id, options[1].Id] }, default));
        var voted = await polls.VoteAsync(b, message.Id, new VoteRequest { OptionIds = [options[1].Id] }, default);
        Assert.Equal(new[] { b.Id }, voted.Options[1].VoterIds);
        Assert.Equal(1, voted.TotalVoters);

        // b, who did not create the poll, cannot close it (403).
        await Refusal.Expect(403, () => polls.CloseAsync(b, message.Id, default));
        Assert.True((await polls.CloseAsync(a, message.Id, default)).IsClosed);
        // Votes on a closed poll are refused with 400, even from its creator.
        await Refusal.Expect(400, () => polls.VoteAsync(a, message.Id, new VoteRequest { OptionIds = [options[0].Id] }, default));
        // A user who is not in the chat gets 404, as if the poll did not exist.
        await Refusal.Expect(404, () => polls.GetAsync(host.NewUser(), message.Id, default));
    }
}
