/*
 * Data shapes for chat bots. WebhookDto describes a stored bot, and WebhookRequest carries the
 * fields a client sets when creating or changing one. WebhookMessageRequest is a text-only message
 * body.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Бот (вебхук) чата.
public sealed class WebhookDto
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string Command { get; set; }

    // Адрес входящего вебхука с токеном; виден не всем.
    public string Url { get; set; }

    public string OutgoingUrl { get; set; }

    public DateTime CreatedAt { get; set; }

    public long CreatedBy { get; set; }
}

public sealed class WebhookRequest
{
    public string Name { get; set; }

    public string Command { get; set; }

    public string OutgoingUrl { get; set; }
}

public sealed class WebhookMessageRequest
{
    public string Text { get; set; }
}
