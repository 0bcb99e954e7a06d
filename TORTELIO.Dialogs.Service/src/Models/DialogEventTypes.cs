/*
 * Holds the string type codes for DialogEvent. Most are dotted names grouped by subject, such as
 * message, chat, member and call.
 */
namespace TORTELIO.Dialogs.Service.Models;

/// <summary>Event type codes carried by <see cref="DialogEvent"/>.</summary>
public static class DialogEventTypes
{
	public const string MessageCreated = "message.created";

	public const string MessageUpdated = "message.updated";

	public const string MessageDeleted = "message.deleted";

	public const string ChatUpdated = "chat.updated";

	public const string ChatRemoved = "chat.removed";

	/// <summary>
	/// Read, Delivered, Reminder and Typing are single words without a dotted subject prefix.
	/// </summary>
	public const string Read = "read";

	public const string Delivered = "delivered";

	public const string MemberUpdated = "member.updated";

	public const string Reminder = "reminder";

	public const string ScheduledUpdated = "scheduled.updated";

	public const string SettingsUpdated = "settings.updated";

	/// <summary>
	/// CallRing and the two recording codes all begin with "call.", and the recording ones nest a
	/// further "recording." level.
	/// </summary>
	public const string CallRing = "call.ring";

	public const string RecordingStarted = "call.recording.started";

	public const string RecordingStopped = "call.recording.stopped";

	public const string Typing = "typing";
}
