/*
 * Bundles chat id, optional BeforeId, Limit and MinId for paging media.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MediaPage
{
	public long ChatId { get; set; }
	public long? BeforeId { get; set; }
	public int Limit { get; set; }
	public long MinId { get; set; }
}
