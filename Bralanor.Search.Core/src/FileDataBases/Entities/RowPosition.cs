/*
 * Holds where one segment sits in the data file: byte offset and length.
 */
namespace Bralanor.Search.Core.FileDataBases.Entities;

internal readonly struct RowPosition
{
    public readonly long Start;
    public readonly int Size;
    public RowPosition(long start, int size) { Start = start; Size = size; }
}
