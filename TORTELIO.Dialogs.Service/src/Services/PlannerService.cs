/*
 * Manages messages scheduled for later sending and reminders on existing messages, on top of a
 * planner store, the dialogs repository, the message service and an event publisher. Requests to
 * create, edit, list and delete go through ownership or membership checks and then ValidateTime,
 * which turns a requested moment into UTC within the allowed window. ProcessDueAsync is the
 * periodic step: it takes due scheduled rows out of the store and delivers them, then fires due
 * reminders, publishing an event for each. Scheduled rows keep attachments as JSON text, which
 * DeliverAsync and ToDto both decode the same way.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Отложенные и запланированные действия
/// </summary>
public sealed class PlannerService : IPlannerService
{
    /// <summary>
    /// Lower bound used by ValidateTime: a scheduled send or reminder must be at least 30 seconds
    /// after now.
    /// </summary>
    public static readonly TimeSpan MinDelay = TimeSpan.FromSeconds (30);

    /// <summary>
    /// Upper bound used by ValidateTime; 366 days is never shorter than one calendar year.
    /// </summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromDays (366);

    /// <summary>
    /// Compared with the count of pending rows for one chat and one author, so the limit is per
    /// user in a chat: at a count of 99 the insert goes ahead, at 100 it is rejected.
    /// </summary>
    private const int MaxScheduledPerChat = 100;

    /// <summary>
    /// Passed as the limit to both take calls in ProcessDueAsync, so one pass can handle up to
    /// twice this many rows.
    /// </summary>
    private const int BatchSize = 50;

    /// <summary>
    /// Maximum length of the message preview shown in a reminder, passed to
    /// MessageAssembler.Preview.
    /// </summary>
    private const int ReminderPreviewLength = 200;

    private readonly IPlannerRepository _planner;

    private readonly IDialogsRepository _repository;

    private readonly IMessageService _messages;

    private readonly IDialogEventPublisher _events;

    private readonly ILogger<PlannerService> _logger;

    public PlannerService (
		IPlannerRepository planner,
		IDialogsRepository repository,
		IMessageService messages,
		IDialogEventPublisher events,
		ILogger<PlannerService> logger)
    {
		_planner = planner ?? throw new ArgumentNullException (nameof (planner));
		_repository = repository ?? throw new ArgumentNullException (nameof (repository));
		_messages = messages ?? throw new ArgumentNullException (nameof (messages));
		_events = events ?? throw new ArgumentNullException (nameof (events));
		_logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    /// <summary>
    /// Проверяет момент: не раньше, чем через MinDelay, не дальше MaxDelay.
    /// Возвращает его в UTC.
    /// </summary>
    public static DateTime ValidateTime (DateTime value, DateTime now)
    {
        // Local times are converted; Unspecified ones are taken as already UTC without shifting.
        // Both callers pass DateTime.UtcNow as now, so the comparisons below are UTC against UTC.
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime () : DateTime.SpecifyKind (value, DateTimeKind.Utc);
        // The comparison is strict: with now at 12:00:00, 12:00:20 is rejected, while 12:00:30
        // exactly is accepted.
        if (utc < now + MinDelay) {
            throw DialogsException.BadRequest ("Время уже прошло или наступит слишком скоро");
        }

        // Exactly now plus 366 days still passes; one tick later is rejected.
        if (utc > now + MaxDelay) {
            throw DialogsException.BadRequest ("Не дальше чем на год вперёд");
        }

        return utc;
    }

    // --- Запланированные сообщения ---

    public async Task<ScheduledMessageDto> ScheduleAsync (
		DialogsUser user, Ks24Credentials credentials, long chatId,
		ScheduleMessageRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        // A null request and a request without a message both give the same bad request.
        if (request?.Message == null) {
            throw DialogsException.BadRequest ("Нет сообщения");
        }

        // The time is checked first, so an invalid time fails before any store call.
        var sendAt = ValidateTime (request.SendAt, DateTime.UtcNow);

        // The count covers only this author's pending rows in this chat.
        if (await _planner.CountScheduledAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false) >= MaxScheduledPerChat) {
            throw DialogsException.BadRequest ($"В чате не больше {MaxScheduledPerChat} запланированных сообщений");
        }

        // То же принятие, что у обычного сообщения.
        var prepared = await _messages.PrepareAsync (user, credentials, chatId, request.Message, cancellationToken).ConfigureAwait (false);

        // Text is stored as an empty string when the prepared text is null, and attachments as
        // JSON, or null when there are none; mention ids are copied into an array.
        var row = await _planner.InsertScheduledAsync (new ScheduledRow
			{
				ChatId = chatId,
				AuthorId = user.Id,
				Text = prepared.Text ?? string.Empty,
				ReplyToId = prepared.ReplyToId,
				ThreadRootId = prepared.ThreadRootId,
				Attachments = prepared.Attachments.Count > 0 ? JsonSerializer.Serialize (prepared.Attachments) : null,
				MentionIds = prepared.MentionIds.ToArray (),
				SendAt = sendAt
			}, cancellationToken).ConfigureAwait (false);

        // Published only after the insert has returned the stored row.
        await PublishScheduledAsync (user.Id, chatId, cancellationToken).ConfigureAwait (false);

        return ToDto (row);
    }

    public async Task<IReadOnlyList<ScheduledMessageDto>> GetScheduledAsync (
		DialogsUser user, long chatId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        // A non-member gets the same not found as for a missing chat; the list is then narrowed to
        // the caller's own rows by passing user.Id.
        await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);

        var rows = await _planner.GetScheduledAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
        return rows.Select (ToDto).ToList ();
    }

    public async Task<ScheduledMessageDto> UpdateScheduledAsync (
		DialogsUser user, long id, UpdateScheduledRequest request, CancellationToken cancellationToken)
    {
        // The user is checked inside RequireScheduledAsync.
        ArgumentNullException.ThrowIfNull (request);

        var row = await RequireScheduledAsync (user, id, cancellationToken).ConfigureAwait (false);

        // A null Text keeps the stored text; supplied text is trimmed, so "  " becomes empty and
        // is accepted only when the row has attachments.
        var text = request.Text != null ? request.Text.Trim () : row.Text;
        if (string.IsNullOrEmpty (text) && string.IsNullOrEmpty (row.Attachments)) {
            throw DialogsException.BadRequest ("Пустое сообщение");
        }

        // Without a new SendAt the stored time is kept and not validated again, so a row can be
        // edited even when it is already close to its send time.
        var sendAt = request.SendAt.HasValue
			? ValidateTime (request.SendAt.Value, DateTime.UtcNow)
			: row.SendAt;

        await _planner.UpdateScheduledAsync (id, text, sendAt, cancellationToken).ConfigureAwait (false);

        // The in-memory row is given the same values that were written, so the returned DTO
        // matches the store without reading it again.
        row.Text = text;
        row.SendAt = sendAt;
        await PublishScheduledAsync (user.Id, row.ChatId, cancellationToken).ConfigureAwait (false);

        return ToDto (row);
    }

    public async Task DeleteScheduledAsync (DialogsUser user, long id, CancellationToken cancellationToken)
    {
        // Only the author gets past this; the row is then removed by taking it.
        var row = await RequireScheduledAsync (user, id, cancellationToken).ConfigureAwait (false);

        await _planner.TakeScheduledAsync (id, cancellationToken).ConfigureAwait (false);
        await PublishScheduledAsync (user.Id, row.ChatId, cancellationToken).ConfigureAwait (false);
    }

    public async Task<MessageDto> SendNowAsync (DialogsUser user, long id, CancellationToken cancellationToken)
    {
        // Used only as the ownership check; the row actually sent is the one returned by the take
        // below.
        await RequireScheduledAsync (user, id, cancellationToken).ConfigureAwait (false);

        // Кто первый взял — тот и отправил, второй получит null.
        var row = await _planner.TakeScheduledAsync (id, cancellationToken).ConfigureAwait (false)
			?? throw DialogsException.NotFound ("Сообщение уже отправлено");

        // If the author has left the chat, the row is already taken, so the call ends with not
        // found and no event is published.
        var message = await DeliverAsync (row, cancellationToken).ConfigureAwait (false)
			?? throw DialogsException.NotFound ("Чат не найден");

        await PublishScheduledAsync (user.Id, row.ChatId, cancellationToken).ConfigureAwait (false);

        return message;
    }

    // --- Напоминания ---

    public async Task<ReminderDto> RemindAsync (
		DialogsUser user, long messageId, ReminderRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);
        ArgumentNullException.ThrowIfNull (request);

        // Deleted messages are treated the same as missing ones.
        var messages = await _repository.GetMessagesByIdsAsync (new [] { messageId }, cancellationToken).ConfigureAwait (false);
        var message = messages.FirstOrDefault ();
        if (message == null || message.DeletedAt.HasValue) {
            throw DialogsException.NotFound ("Сообщение не найдено");
        }

        // A reminder can only be set on a message in a chat the user belongs to; the time is
        // validated afterwards, so a non-member gets not found even for a bad time.
        await RequireMemberAsync (message.ChatId, user.Id, cancellationToken).ConfigureAwait (false);

        var remindAt = ValidateTime (request.RemindAt, DateTime.UtcNow);

        // The row returned by the store is mapped, not the one sent, so the DTO gets the stored Id
        // and state.
        var row = await _planner.UpsertReminderAsync (new ReminderRow
			{
				UserId = user.Id,
				ChatId = message.ChatId,
				MessageId = messageId,
				RemindAt = remindAt
			}, cancellationToken).ConfigureAwait (false);

        return ToDto (row, message);
    }

    public async Task<IReadOnlyList<ReminderDto>> GetRemindersAsync (
		DialogsUser user, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        // The user's reminders across all chats.
        var rows = await _planner.GetRemindersAsync (user.Id, cancellationToken).ConfigureAwait (false);

        // Distinct makes several reminders on one message fetch it once; with no reminders an
        // empty id list is passed.
        var messages = await _repository.GetMessagesByIdsAsync (
			rows.Select (r => r.MessageId).Distinct ().ToList (), cancellationToken).ConfigureAwait (false);

        var byId = messages.ToDictionary (m => m.Id);

        // Напоминания к удалённым сообщениям не показываются.
        return rows
            .Where (r => byId.TryGetValue (r.MessageId, out var m) && !m.DeletedAt.HasValue)
            .Select (r => ToDto (r, byId[r.MessageId]))
            .ToList ();
    }

    public async Task DeleteReminderAsync (DialogsUser user, long id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        // Удалить можно только своё.
        if (!await _planner.DeleteReminderAsync (id, user.Id, cancellationToken).ConfigureAwait (false)) {
            throw DialogsException.NotFound ("Напоминание не найдено");
        }
    }

    // --- Планировщик ---

    public async Task<int> ProcessDueAsync (CancellationToken cancellationToken)
    {
        // One cutoff for both phases, so scheduled messages and reminders are judged against the
        // same moment.
        var now = DateTime.UtcNow;
        var processed = 0;

        // Запланированные сообщения, пачками.
        var scheduled = await _planner.TakeDueScheduledAsync (now, BatchSize, cancellationToken).ConfigureAwait (false);
        // Each row here has already been taken out of the store, whether or not delivery below
        // succeeds.
        foreach (var row in scheduled) {
            try {
                await DeliverAsync (row, cancellationToken).ConfigureAwait (false);
                await PublishScheduledAsync (row.AuthorId, row.ChatId, cancellationToken).ConfigureAwait (false);
            } catch (Exception ex) {
                // Одно битое сообщение не должно останавливать остальных — и молча пропадать тоже:
                // оно уже изъято из таблицы, восстановить его можно только из лога.
                _logger.LogError (ex, "Диалоги: запланированное сообщение {Id} в чате {ChatId} не отправлено", row.Id, row.ChatId);
            }

            // Counted for every taken row, including failed ones and ones dropped because the
            // author left the chat.
            processed++;
        }

        // Напоминания. Клиент по событию подтягивает очередь; уведомлять нужно ровно каждый сработавший.
        var fired = await _planner.FireDueRemindersAsync (now, BatchSize, cancellationToken).ConfigureAwait (false);
        // ActorId carries the owner of the reminder; each fired row gets exactly one event.
        foreach (var row in fired) {
            await _events.PublishAsync (new DialogEvent
				{
					Type = "reminder",
					ChatId = row.ChatId,
					MessageId = row.MessageId,
					ActorId = row.UserId
				}, cancellationToken).ConfigureAwait (false);

            processed++;
        }

        // The sum of both phases, e.g. 50 scheduled rows and 3 reminders give 53.
        return processed;
    }

    /// <summary>
    /// Отправляет запланированное сообщение. Null — автор больше не в чате: тогда оно не отправляется.
    /// </summary>
    private async Task<MessageDto?> DeliverAsync (ScheduledRow row, CancellationToken cancellationToken)
    {
        // Покинувший чат пользователь сообщение больше писать не может.
        var member = await _repository.GetMemberAsync (row.ChatId, row.AuthorId, cancellationToken).ConfigureAwait (false);
        // Membership is checked at send time, so leaving the chat after scheduling cancels the
        // message.
        if (member == null) {
            _logger.LogInformation ("Диалоги: запланированное сообщение {Id} отменено — автор больше не в чате {ChatId}", row.Id, row.ChatId);
            return null;
        }

        // Null or empty text gives no attachments, and JSON null also falls back to an empty list.
        var attachments = string.IsNullOrEmpty (row.Attachments)
			? new List<AttachmentRow> ()
			: JsonSerializer.Deserialize<List<AttachmentRow>> (row.Attachments) ?? new List<AttachmentRow> ();

        // Delivered as an ordinary message, with null mention ids replaced by an empty array.
        return await _messages.DeliverAsync (new NewMessage
			{
				ChatId = row.ChatId,
				AuthorId = row.AuthorId,
				Kind = MessageKinds.Message,
				Text = row.Text,
				ReplyToId = row.ReplyToId,
				ThreadRootId = row.ThreadRootId,
				Attachments = attachments,
				MentionIds = row.MentionIds ?? Array.Empty<long> ()
			}, cancellationToken).ConfigureAwait (false);
    }

    private async Task<ScheduledRow> RequireScheduledAsync (DialogsUser user, long id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (user);

        // Looked up by id alone; ownership is checked next.
        var row = await _planner.GetScheduledAsync (id, cancellationToken).ConfigureAwait (false);

        // Чужие тоже — «не найдено», чтобы не показывать их существование.
        if (row == null || row.AuthorId != user.Id) {
            throw DialogsException.NotFound ("Сообщение не найдено");
        }

        return row;
    }

    private async Task RequireMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
    {
        var member = await _repository.GetMemberAsync (chatId, userId, cancellationToken).ConfigureAwait (false);
        if (member == null) {
            // Чужой чат и несуществующий — не различаются.
            throw DialogsException.NotFound ("Чат не найден");
        }
    }

    /// <summary>
    /// The event carries only chat and actor, no message id.
    /// </summary>
    private Task PublishScheduledAsync (long userId, long chatId, CancellationToken cancellationToken)
    {
        return _events.PublishAsync (new DialogEvent
			{
				Type = "scheduled.updated",
				ChatId = chatId,
				ActorId = userId
			}, cancellationToken);
    }

    /// <summary>
    /// Stored times are marked as UTC without shifting their values, and attachments are decoded
    /// the same way as in DeliverAsync.
    /// </summary>
    private static ScheduledMessageDto ToDto (ScheduledRow row)
    {
        var attachments = string.IsNullOrEmpty (row.Attachments)
			? new List<AttachmentRow> ()
			: JsonSerializer.Deserialize<List<AttachmentRow>> (row.Attachments) ?? new List<AttachmentRow> ();

        return new ScheduledMessageDto
        {
            Id = row.Id,
            ChatId = row.ChatId,
            Text = row.Text,
            ReplyToId = row.ReplyToId,
            ThreadRootId = row.ThreadRootId,
            Attachments = attachments.Select (AttachmentDto.From).ToList (),
            SendAt = DateTime.SpecifyKind (row.SendAt, DateTimeKind.Utc),
            CreatedAt = DateTime.SpecifyKind (row.CreatedAt, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// IsDue is true once the reminder has fired; text and author come from the message, so
    /// AuthorId is the message author, not the reminder owner.
    /// </summary>
    private static ReminderDto ToDto (ReminderRow row, MessageRow message) => new ReminderDto
    {
        Id = row.Id,
        ChatId = row.ChatId,
        MessageId = row.MessageId,
        RemindAt = DateTime.SpecifyKind (row.RemindAt, DateTimeKind.Utc),
        IsDue = row.FiredAt.HasValue,
        Text = MessageAssembler.Preview (message.Text, ReminderPreviewLength),
        AuthorId = message.AuthorId
    };
}
