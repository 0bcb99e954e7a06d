/*
 * Pairs one text line with a long id for one row.
 */
namespace Bralanor.Search.Core.Common.Entities;

public sealed class FileRowStr
{
    public string line;
    public long id;
}
