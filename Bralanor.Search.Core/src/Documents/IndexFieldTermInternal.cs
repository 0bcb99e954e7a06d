/*
 * One term occurrence: term id, position, start index and length.
 */
namespace Bralanor.Search.Core.Documents
{
    public struct IndexFieldTermInternal
    {
        internal long TermId;

        internal int Position;

        internal int StartIndex;

        internal int Length;
    }
}
