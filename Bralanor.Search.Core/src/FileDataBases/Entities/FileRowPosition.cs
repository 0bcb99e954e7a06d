/*
 * Holds a row's start offset and size, both as longs.
 */
namespace Bralanor.Search.Core.FileDataBases.Entities;

internal sealed class FileRowPosition
{
    public long start, size;
}
