/*
 * Carries one member's chat setting changes as nullable flags, with MutedUntil paired to a
 * separate SetMutedUntil flag.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MemberSettings
{
	public long ChatId { get; set; }
	public long UserId { get; set; }
	public bool? IsMuted { get; set; }
	public bool SetMutedUntil { get; set; }
	public DateTime? MutedUntil { get; set; }
	public bool? IsPinned { get; set; }
	public bool? IsArchived { get; set; }
	public bool? IsMarkedUnread { get; set; }
}
