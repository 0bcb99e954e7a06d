/*
 * A singly linked list of (Start, Size) spans whose head is the instance itself. Add inserts right
 * after the head, so with head A, calling Add(B) and then Add(C) links A→C→B. Enumeration copies
 * the chain, head included, and yields it sorted by Start.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.FileDataBases.Entities;

internal sealed class RowInfoData : IEnumerable<RowInfoData>
{
    public long Start;
    public int Size;
    public RowInfoData Next;

    public int GetCount()
    {
        // Counts the head plus every node after it, using one recursive call per node.
        return 1 + (Next?.GetCount() ?? 0);
    }

    public void Add(RowInfoData next)
    {
        if (Next != null)
        {
            next.Next = Next;
            Next = next;
        }
        else
        {
            Next = next;
        }
    }

    public IEnumerator<RowInfoData> GetEnumerator()
    {
        var arr = new List<RowInfoData>();
        for (var i = this; i != null; i = i.Next)
        {
            arr.Add(i);
        }

        return arr.OrderBy(x => x.Start).GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
