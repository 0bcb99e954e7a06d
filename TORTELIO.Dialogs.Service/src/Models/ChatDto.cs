/*
 * Per-user view of one chat in the chat list. It combines shared chat data with this user's read
 * position, draft, mute, archive, pin and role state. It also carries the read and delivery marks
 * of the other members.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class ChatDto
{
    public long Id { get; set; }

    public ChatType Type { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public long OwnerId { get; set; }

    public MessageDto LastMessage { get; set; }

    public int UnreadCount { get; set; }

    public long LastReadMessageId { get; set; }

    public long OthersLastReadMessageId { get; set; }

    // Последнее сообщение, доставленное собеседникам, для галочек «доставлено».
    public long OthersLastDeliveredMessageId { get; set; }

    // Несохранённый черновик и время его обновления.
    public string Draft { get; set; }

    public DateTime? DraftUpdatedAt { get; set; }

    public MemberRole Role { get; set; }

    public bool IsMuted { get; set; }

    /// <summary>
    /// Nullable and separate from IsMuted, so a chat can be muted without an end time.
    /// </summary>
    public DateTime? MutedUntil { get; set; }

    public bool IsArchived { get; set; }

    // Помечен «Непросмотренным»: ведёт себя как непрочитанный, пока не откроется.
    public bool IsMarkedUnread { get; set; }

    // Удалены только свои сообщения до этого id; 0 — очистки не было.
    public long ClearedBeforeId { get; set; }

    public bool IsForum { get; set; }

    public bool IsPinned { get; set; }

    // Сколько непрочитанных сообщений адресованы именно мне (@-упоминания).
    public int UnreadMentions { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime ActivityAt { get; set; }

    /// <summary>
    /// Initialized empty, so a chat serialized without loaded members gives [] rather than null.
    /// </summary>
    public List<long> MemberIds { get; set; } = new();
}
