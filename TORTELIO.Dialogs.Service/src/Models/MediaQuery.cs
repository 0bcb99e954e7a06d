/*
 * Paged request for one media tab; it reads older items before BeforeId, 30 per page by default.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class MediaQuery
{
    public MediaKind Kind { get; set; }

    // Курсор: взять сообщения старше этого id.
    public long? BeforeId { get; set; }

    public int Limit { get; set; } = 30;
}
