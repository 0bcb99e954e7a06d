/*
 * Describes a chat to create: customer, type, owner, optional title, description and direct key,
 * and initial member ids.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class NewChat
{
	public int CustomerId { get; set; }
	public short Type { get; set; }
	public string? Title { get; set; }
	public string? Description { get; set; }
	public long OwnerId { get; set; }
	public string? DirectKey { get; set; }

	public IReadOnlyCollection<long> MemberIds { get; set; } = new List<long>();
}
