/*
 * Plain row shape with a message id, user id and emoji string.
 */
namespace TORTELIO.Dialogs.Service.Data
{
	public sealed class ReactionRow
	{
		public long MessageId { get; set; }
		public long UserId { get; set; }
		public string? Emoji { get; set; }
	}
}
