/*
 * Holds photo, file, link and voice counts as one row.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class MediaSummaryRow
{
	public int Photos { get; set; }
	public int Files { get; set; }
	public int Links { get; set; }
	public int Voice { get; set; }
}
