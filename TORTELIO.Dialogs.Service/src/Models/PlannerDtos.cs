/*
 * Request and response shapes for scheduled messages and message reminders. A
 * ScheduleMessageRequest wraps an ordinary SendMessageRequest together with its send time, and the
 * DTOs echo what was stored.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class ScheduleMessageRequest
{
    public SendMessageRequest Message { get; set; }

    // Время отправки (UTC).
    public DateTime SendAt { get; set; }
}

public sealed class UpdateScheduledRequest
{
    // null — текст не меняется.
    public string Text { get; set; }

    /// <summary>
    /// Nullable, so an update can leave the send time out; a missing JSON property stays null.
    /// </summary>
    public DateTime? SendAt { get; set; }
}

// Запланированное сообщение автора.
public sealed class ScheduledMessageDto
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public string Text { get; set; }

    public long? ReplyToId { get; set; }

    public long? ThreadRootId { get; set; }

    /// <summary>
    /// Starts empty, so a scheduled message without attachments lists none instead of null.
    /// </summary>
    public List<AttachmentDto> Attachments { get; set; } = new();

    public DateTime SendAt { get; set; }

    public DateTime CreatedAt { get; set; }
}

public sealed class ReminderRequest
{
    public DateTime RemindAt { get; set; }
}

// Напоминание о сообщении.
public sealed class ReminderDto
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public long MessageId { get; set; }

    public long AuthorId { get; set; }

    // Превью текста сообщения.
    public string Text { get; set; }

    public DateTime RemindAt { get; set; }

    // Напоминание уже сработало.
    public bool IsDue { get; set; }
}
