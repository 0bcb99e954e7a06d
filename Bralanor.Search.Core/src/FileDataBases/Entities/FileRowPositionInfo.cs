/*
 * Keeps an id with a list of row positions that the creator must assign. Add and ForEach lock on
 * the instance, and ForEach runs its callback while holding that lock. AddWithoutLock takes no
 * lock, so it needs exclusive access to the object.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.FileDataBases.Entities;

internal sealed class FileRowPositionInfo
{
    public List<FileRowInfo> items;
    public long id;

    public void Add(FileRowInfo position)
    {
        lock (this)
        {
            items.Add(position);
        }
    }

    public void AddWithoutLock(FileRowInfo position)
    {
        items.Add(position);
    }

    public void ForEach(Action<FileRowInfo> action)
    {
        lock (this)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
