namespace TORTELIO.Dialogs.Service.Models;

/// <summary>How an attachment should be presented.</summary>
public enum AttachmentKind
{
	/// <summary>
	/// Explicit values, so the numbers stay fixed if members are reordered.
	/// </summary>
	File = 0,
	Voice = 1,
	VideoNote = 2
}
