/*
 * Holds message paging input for a chat, optionally one thread: BeforeId, AfterId, Limit, MinId.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MessagePage
{
	public long ChatId { get; set; }
	public long? ThreadRootId { get; set; }
	public long? BeforeId { get; set; }
	public long? AfterId { get; set; }
	public int Limit { get; set; }
	public long MinId { get; set; }
}
