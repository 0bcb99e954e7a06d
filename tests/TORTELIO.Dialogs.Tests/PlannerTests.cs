/*
 * Tests the planner's scheduled messages and reminders, which a background worker delivers.
 * MakeDueAsync rewrites a planned time directly in the database so the worker finds the row due at
 * once, and EventuallyAsync polls until the worker's effect is visible. The test runs in order:
 * schedule and edit a message, make it due, wait until b can read it, then set a reminder on that
 * message and make it due in the same way.
 */
using Dapper;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Tests;

/// <summary>
/// Shares one DialogsHost with the other "dialogs" tests.
/// </summary>
[Collection("dialogs")]
public sealed class PlannerTests(DialogsHost host)
{
    readonly IChatService _chats = host.Get<IChatService>();
    readonly IMessageService _messages = host.Get<IMessageService>();
    readonly IPlannerService _planner = host.Get<IPlannerService>();

    // Moves a planned time into the past, as if it had come.
    async Task MakeDueAsync(string table, string column, long id)
    {
        // await using disposes the connection when the method ends.
        await using var connection = await host.Get<IConnectionProvider>().GetConnectionAsync(ConstsRepositories.R7StorageServerConnection, default);
        // The table and column names are spliced into the SQL inside double quotes, and only the
        // id is a parameter. The time is set to one second before the current UTC time, so the row
        // counts as already due.
        await connection.ExecuteAsync($"UPDATE public.\"{table}\" SET \"{column}\" = timezone('utc', now()) - interval '1 second' WHERE \"Id\" = @Id", new { Id = id });
    }

    /// <summary>
    /// Reads up to 100 times with 200 ms between tries, about 20 seconds in all, then throws
    /// TimeoutException. It returns the first value that done accepts.
    /// </summary>
    static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; i < 100; i++)
        {
            var value = await read();
            if (done(value))
                return value;
            await Task.Delay(200);
        }
        throw new TimeoutException("the planner worker did not deliver in time");
    }

    [Fact]
    public async Task Worker_sends_scheduled_messages_and_fires_reminders()
    {
        var (a, b) = (host.NewUser(), host.NewUser());
        var chat = await _chats.CreateChatAsync(a, DialogsHost.Credentials(a), new CreateChatRequest { Type = ChatType.Group, Title = "Later", MemberIds = [b.Id] }, default);

        // A send time only 5 seconds ahead is refused with 400, while one an hour ahead is
        // accepted below.
        await Refusal.Expect(400, () => _planner.ScheduleAsync(a, DialogsHost.Credentials(a), chat.Id,
            new ScheduleMessageRequest { Message = new SendMessageRequest { Text = "too soon" }, SendAt = DateTime.UtcNow.AddSeconds(5) }, default));
        var scheduled = await _planner.ScheduleAsync(a, DialogsHost.Credentials(a), chat.Id,
            new ScheduleMessageRequest { Message = new SendMessageRequest { Text = "good morning" }, SendAt = DateTime.UtcNow.AddHours(1) }, default);
        // The edit must reach delivery: the message sent later carries the new text.
        await _planner.UpdateScheduledAsync(a, scheduled.Id, new UpdateScheduledRequest { Text = "good morning, team" }, default);
        // b is a member of the chat but not the author, and cannot see or delete a's scheduled
        // message, so the result is 404.
        await Refusal.Expect(404, () => _planner.DeleteScheduledAsync(b, scheduled.Id, default));
        Assert.Single(await _planner.GetScheduledAsync(a, chat.Id, default));

        await MakeDueAsync("DialogScheduledMessages", "SendAt", scheduled.Id);
        // b reads as a plain member; the first message to appear should be the one the worker
        // sent.
        var sent = await EventuallyAsync(() => _messages.GetMessagesAsync(b, chat.Id, new MessagesQuery(), default), m => m.Count > 0);
        Assert.Equal(("good morning, team", a.Id), (sent[0].Text, sent[0].AuthorId));
        // After delivery the scheduled entry is gone from a's list.
        Assert.Empty(await _planner.GetScheduledAsync(a, chat.Id, default));

        // The reminder is set a day ahead, so it is not due until MakeDueAsync moves its time
        // back.
        var reminder = await _planner.RemindAsync(b, sent[0].Id, new ReminderRequest { RemindAt = DateTime.UtcNow.AddDays(1) }, default);
        Assert.False(reminder.IsDue);
        await MakeDueAsync("DialogReminders", "RemindAt", reminder.Id);
        // Single inside the predicate throws at once, without retrying, if b has no reminder or
        // more than one.
        var due = await EventuallyAsync(() => _planner.GetRemindersAsync(b, default), r => r.Single().IsDue);
        Assert.Equal("good morning, team", due.Single().Text);
    }
}
