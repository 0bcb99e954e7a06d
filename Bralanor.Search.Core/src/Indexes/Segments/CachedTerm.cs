/*
 * Caches one term lookup: found flag, its entry and skip table.
 */
namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class CachedTerm
{
	public bool Found;
	public TermEntry Entry;
	public SkipTable Skip;
}
