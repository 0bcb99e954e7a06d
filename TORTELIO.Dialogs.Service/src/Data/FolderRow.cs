/*
 * Holds one row of the DialogFolders table, which PeopleRepository reads and writes through Dapper
 * by matching these property names to its column names.
 */
namespace TORTELIO.Dialogs.Service.Data;

public sealed class FolderRow
{
	public long Id { get; set; }
	public string Title { get; set; }
	public string? Emoji { get; set; }
	public short Position { get; set; }
	public bool IncludeDirect { get; set; }
	public bool IncludeGroups { get; set; }
	public bool IncludeChannels { get; set; }
	public bool OnlyUnread { get; set; }
	public bool ExcludeMuted { get; set; }
	public long UserId { get; set; }
	public long[]? ChatIds { get; set; }
}
