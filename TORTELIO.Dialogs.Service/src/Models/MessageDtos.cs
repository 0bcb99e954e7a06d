/*
 * Plain data shapes for chat messages and for reading, paging, sending, searching and counting
 * unread messages. They hold no logic and are filled and read by other code. Every list property
 * starts as an empty list, so a newly built object serialises its collections as empty rather than
 * null. A MessageDto nests its reply preview, reactions, attachments, poll and call details.
 * SearchResultDto and UnreadChatDto wrap or summarise such messages per chat.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Сообщение чата, как его видит клиент.
public sealed class MessageDto
{
    public long Id { get; set; }

    public long ChatId { get; set; }

    public long AuthorId { get; set; }

    // Имя бота, от которого пришло сообщение.
    public string BotName { get; set; }

    public MessageKind Kind { get; set; }

    public string Text { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Null means no edit time is recorded for the message.
    /// </summary>
    public DateTime? EditedAt { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsPinned { get; set; }

    /// <summary>
    /// Null when the message is not a reply. Otherwise it carries only the id, author, text and
    /// deleted flag of the original message.
    /// </summary>
    public ReplyPreviewDto ReplyTo { get; set; }

    public long? ForwardedFromAuthorId { get; set; }

    public long? ThreadRootId { get; set; }

    public int ThreadReplyCount { get; set; }

    public DateTime? LastThreadReplyAt { get; set; }

    /// <summary>
    /// Starts empty rather than null, so code that reads a message without mentions can iterate it
    /// without a null check.
    /// </summary>
    public List<long> MentionIds { get; set; } = new();

    public List<AttachmentDto> Attachments { get; set; } = new();

    public List<ReactionDto> Reactions { get; set; } = new();

    public PollDto Poll { get; set; }

    public CallInfoDto Call { get; set; }
}

// Превью сообщения, на которое ответили.
public sealed class ReplyPreviewDto
{
    public long Id { get; set; }

    public long AuthorId { get; set; }

    public string Text { get; set; }

    public bool IsDeleted { get; set; }
}

// Реакция и поставившие её пользователи.
public sealed class ReactionDto
{
    public string Emoji { get; set; }

    public List<long> UserIds { get; set; } = new();
}

// Кто прочитал сообщение и кому оно только доставлено.
public sealed class MessageReadersDto
{
    public List<long> ReadUserIds { get; set; } = new();

    public List<long> DeliveredUserIds { get; set; } = new();
}

// Страница ленты: курсоры и тред.
public sealed class MessagesQuery
{
    /// <summary>
    /// BeforeId and AfterId are separate optional cursors. The class itself accepts either, both or
    /// neither of them.
    /// </summary>
    public long? BeforeId { get; set; }

    public long? AfterId { get; set; }

    /// <summary>
    /// A client that omits the limit keeps this initial value of 50 after deserialisation.
    /// </summary>
    public int Limit { get; set; } = 50;

    public long? ThreadRootId { get; set; }
}

public sealed class SendMessageRequest
{
    public string Text { get; set; }

    public long? ReplyToId { get; set; }

    public long? ThreadRootId { get; set; }

    public List<long> MentionIds { get; set; } = new();

    /// <summary>
    /// FileIds and Files are independent lists and both are empty by default. A request can name
    /// files without client-side metadata, and the reverse.
    /// </summary>
    public List<long> FileIds { get; set; } = new();

    // Метаданные вложений, посчитанные клиентом.
    public List<AttachmentMeta> Files { get; set; } = new();
}

public sealed class ReactionRequest
{
    public string Emoji { get; set; }
}

public sealed class ReadRequest
{
    public long MessageId { get; set; }
}

// Найденное сообщение с названием и типом его чата.
public sealed class SearchResultDto
{
    public MessageDto Message { get; set; }

    public string ChatTitle { get; set; }

    public ChatType ChatType { get; set; }
}

// Сводка непрочитанного по всем чатам.
public sealed class UnreadSummaryDto
{
    // Непрочитанные без заглушённых чатов.
    public int Total { get; set; }

    public List<UnreadChatDto> Chats { get; set; } = new();
}

public sealed class UnreadChatDto
{
    public long ChatId { get; set; }

    public ChatType ChatType { get; set; }

    public string Title { get; set; }

    public int Count { get; set; }

    public bool HasMention { get; set; }

    public bool IsMuted { get; set; }

    public long LastMessageId { get; set; }

    public string LastText { get; set; }

    public long LastAuthorId { get; set; }

    public string LastAuthorName { get; set; }
}
