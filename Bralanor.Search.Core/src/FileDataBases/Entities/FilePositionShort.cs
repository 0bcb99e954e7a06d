/*
 * A file region: a long start offset and an int size.
 */
namespace Bralanor.Search.Core.FileDataBases.Entities
{
    internal struct FilePositionShort
    {
        public long Start;
        public int Size;
    }
}
