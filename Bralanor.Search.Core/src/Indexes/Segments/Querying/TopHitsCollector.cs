/*
 * Keeps the best hits up to a limit and counts all hits. In unsorted mode it keeps the first hits
 * in arrival order in a list. Sorted modes use a heap whose comparer is reversed, so its root is
 * the worst kept hit and can be swapped out. Compare orders by score or ticks, negated when
 * descending, with lower Sequence winning ties. A negative result means x is better. TotalHits is
 * public because the executor raises it directly for hits it only counts.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>Een treffer; Sequence maakt de volgorde onder gelijke sleutelwaarden eenduidig.</summary>
    internal struct SegmentHit
    {
        public int Source;
        public int LocalId;
        public double Score;
        public long Ticks;
        public long Sequence;
    }

    /// <summary>
    /// Bewaart de beste treffers en telt alle treffers.
    /// </summary>
    internal sealed class TopHitsCollector
    {
        private readonly SortMode _mode;
        private readonly bool _descending;
        private readonly int _limit;
        private readonly List<SegmentHit> _hits = new();
        /// <summary>
        /// Null in unsorted mode; every sorted path dereferences it.
        /// </summary>
        private readonly PriorityQueue<SegmentHit, SegmentHit>? _heap;
        public int TotalHits;

        public TopHitsCollector(SortMode mode, bool descending, int limit)
        {
            _mode = mode;
            _descending = descending;
            _limit = Math.Max(0, limit);
            if (mode != SortMode.None)
                _heap = new PriorityQueue<SegmentHit, SegmentHit>(Comparer<SegmentHit>.Create((x, y) => Compare(y, x)));
        }

        /// <summary>De modus zonder sortering heeft de sleutelwaarden niet nodig.</summary>
        public bool NeedsKeys => _mode != SortMode.None;

        /// <summary>
        /// Only unsorted mode becomes full; sorted modes keep accepting hits so that better ones
        /// can replace the worst.
        /// </summary>
        public bool IsFull => _mode == SortMode.None && _hits.Count >= _limit;

        /// <summary>Of het gevraagde aantal treffers al bewaard is.</summary>
        public bool IsComplete => _mode == SortMode.None ? _hits.Count >= _limit : _heap!.Count >= _limit;

        /// <summary>
        /// Of een interval met grenswaarde <paramref name="ticks"/> nog een bewaarde treffer kan verdringen.
        /// </summary>
        public bool IsCompetitive(long ticks)
        {
            if (!IsComplete)
                return true;
            if (_limit == 0)
                return false;
            // Sequence long.MinValue lets the candidate win a tie with the worst hit's key.
            // Example, descending: worst 500, bound 500 is competitive; bound 400 is not.
            var candidate = new SegmentHit { Ticks = ticks, Sequence = long.MinValue };
            return Compare(candidate, _heap!.Peek()) < 0;
        }

        public void Collect(SegmentHit hit)
        {
            TotalHits++;
            if (_mode == SortMode.None)
            {
                if (_hits.Count < _limit)
                    _hits.Add(hit);
                return;
            }
            // A limit of 0 stores nothing, but the hit has already been counted.
            if (_limit == 0)
                return;

            if (_heap!.Count < _limit)
            {
                _heap.Enqueue(hit, hit);
                return;
            }
            var worst = _heap.Peek();
            // The worst hit is replaced only by a strictly better one.
            if (Compare(hit, worst) < 0)
            {
                _heap.Dequeue();
                _heap.Enqueue(hit, hit);
            }
        }

        /// <summary>De bewaarde treffers, de beste eerst.</summary>
        public List<SegmentHit> GetHits()
        {
            if (_mode == SortMode.None)
                return _hits;

            var hits = new List<SegmentHit>(_heap!.Count);
            // Dequeue yields worst first, so reversing gives best first. This empties the heap, so
            // the sorted hits can be read only once.
            while (_heap.Count > 0)
                hits.Add(_heap.Dequeue());
            hits.Reverse();

            return hits;
        }

        private int Compare(SegmentHit x, SegmentHit y)
        {
            var key = _mode == SortMode.Relevance ? x.Score.CompareTo(y.Score) : x.Ticks.CompareTo(y.Ticks);
            if (_descending)
                key = -key;
            // Equal keys fall back to Sequence, so the order stays deterministic.
            return key == 0 ? x.Sequence.CompareTo(y.Sequence) : key;
        }
    }
}
