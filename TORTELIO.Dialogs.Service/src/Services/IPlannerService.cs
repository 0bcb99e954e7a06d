/*
 * Declares messages scheduled per chat and reminders set on existing messages, each with list and
 * delete calls. ProcessDueAsync takes no user or chat and returns an int count.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IPlannerService
{
    /// <summary>
    /// Needs Ks24Credentials, while the later calls on a scheduled item go by its id alone.
    /// </summary>
    Task<ScheduledMessageDto?> ScheduleAsync (
        DialogsUser user, Ks24Credentials credentials, long chatId, ScheduleMessageRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<ScheduledMessageDto>> GetScheduledAsync (
        DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task<ScheduledMessageDto?> UpdateScheduledAsync (
        DialogsUser user, long id, UpdateScheduledRequest request, CancellationToken cancellationToken);

    Task DeleteScheduledAsync (DialogsUser user, long id, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the sent MessageDto rather than the scheduled item, and may return null.
    /// </summary>
    Task<MessageDto?> SendNowAsync (DialogsUser user, long id, CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by message id, not chat id.
    /// </summary>
    Task<ReminderDto?> RemindAsync (DialogsUser user, long messageId, ReminderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Takes no chat id, so it lists reminders for the user across chats.
    /// </summary>
    Task<IReadOnlyList<ReminderDto>> GetRemindersAsync (DialogsUser user, CancellationToken cancellationToken);

    Task DeleteReminderAsync (DialogsUser user, long id, CancellationToken cancellationToken);

    Task<int> ProcessDueAsync (CancellationToken cancellationToken);
}
