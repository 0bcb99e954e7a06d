/*
 * Counts occurrences of a value, starting at one, and derives its inverse document frequency from
 * that count. Increment adds under a lock and marks the entry Changed through the same transition
 * rules Cluster uses, so a New or Deleted entry keeps its status.
 */
using System;

namespace Bralanor.Search.Core.Common.Entities;

public class Frequency<TValue>
{
    public Frequency(TValue value) : this(value, Status.Default)
    {
    }

    private readonly object _sync = new();

    public Frequency(TValue value, Status status )
    {
        Value = value;
        Count = 1;
        Status = status;
    }

    public long Count { get; set; }
    public TValue Value { get; private set; }
    public double Idf { get; set; }
    public Entities.Status Status { get; set; }

    public void ChangeStatus(Entities.Status changed)
    {
        switch (changed)
        {
            case Entities.Status.Changed:
                if (Status != Entities.Status.New && Status != Entities.Status.Deleted)
                {
                    Status = changed;
                }
                break;
            case Entities.Status.New:
                if (Status != Entities.Status.Changed && Status != Entities.Status.Deleted)
                {
                    Status = changed;
                }
                break;
            case Entities.Status.Deleted:
                Status = changed;
                break;
            case Entities.Status.Default:
                if (Status != Entities.Status.New)
                {
                    Status = changed;
                }
                break;
            default:
                break;
        }
    }

    public void Increment(int count)
    {
        lock(_sync)
        {
            // Status and count change together under the lock so concurrent increments don't lose
            // counts.
            ChangeStatus(Status.Changed);
            Count+=count;
        }
    }
    
    public void Increment()
    {
        Increment(1);
    }

    public double CalcIdf(long processedCount)
    {
        // Natural log of processed items over Count: 1000 processed and Count 10 give ln(100),
        // about 4.61; Count equal to processedCount gives 0.
        Idf = Math.Log((double)processedCount / Count);
        return Idf;
    }

    public override string ToString()
    {
        return $"{Value}, {Idf}";
    }
}
