namespace TORTELIO.Dialogs.Service.Models;

/// <summary>Categories of a chat's shared content. Links come from message text, not attachments.</summary>
public enum MediaKind
{
	/// <summary>
	/// Explicit values keep the numbering stable.
	/// </summary>
	Photos = 0,
	Files = 1,
	Links = 2,
	Voice = 3
}
