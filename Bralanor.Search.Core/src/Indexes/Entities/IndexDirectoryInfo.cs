/*
 * Pairs an index directory's name with its path.
 */
namespace Bralanor.Search.Core.Indexes.Entities;

sealed class IndexDirectoryInfo
{
    public string Name { get; set; }
    public string Path { get; set; }
}
