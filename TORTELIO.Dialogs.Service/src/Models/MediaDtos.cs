/*
 * Chat media shapes: per-tab counters, and one item that ties an attachment, text or links to the
 * message carrying them.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Медиа чата: свод счётчиков по вкладкам.
public sealed class MediaSummaryDto
{
    public int Photos { get; set; }

    public int Files { get; set; }

    public int Links { get; set; }

    public int Voice { get; set; }

    // Ссылки посчитаны по ограниченной выборке сообщений.
    public bool LinksLimited { get; set; }
}

// Элемент вкладки медиа: вложение и сообщение-носитель.
public sealed class MediaItemDto
{
    public long Id { get; set; }

    public long MessageId { get; set; }

    public long AuthorId { get; set; }

    public DateTime CreatedAt { get; set; }

    public AttachmentDto Attachment { get; set; }

    // Текст сопровождения.
    public string Text { get; set; }

    /// <summary>
    /// Initialized empty, so an item with no links serializes as [] rather than null.
    /// </summary>
    public List<string> Urls { get; set; } = new();
}
