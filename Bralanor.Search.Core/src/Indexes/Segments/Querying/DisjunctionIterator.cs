/*
 * Merges several child iterators into one ascending stream of the docs any child matches, which is
 * an OR. A priority queue keyed on each child's current doc holds the children that are not yet
 * exhausted, so the lowest doc is always at its head. TakeCurrent takes every child sitting on
 * that lowest doc into _current. The next NextDoc or Advance moves only those children, or the
 * ones behind the target, and puts them back in the queue. Score and CollectPositions sum or
 * concatenate over _current, so they are valid only right after a move.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// OR: melding van meerdere selectors tot één stroom met oplopende id’s.
    /// </summary>
    internal sealed class DisjunctionIterator : DocIterator
    {
        /// <summary>
        /// Kept only for the first move; after that the queue and _current between them hold every
        /// child that is still live.
        /// </summary>
        private readonly List<DocIterator> _children;
        private readonly PriorityQueue<DocIterator, int> _queue;
        /// <summary>
        /// Children sitting on Doc. They are out of the queue until they are moved and enqueued
        /// again.
        /// </summary>
        private readonly List<DocIterator> _current = new();
        /// <summary>
        /// Sum of the children's costs, fixed at construction.
        /// </summary>
        private readonly long _cost;
        private bool _started;

        public DisjunctionIterator(List<DocIterator> children)
        {
            _children = children;
            _queue = new PriorityQueue<DocIterator, int>(children.Count);
            foreach (var child in children)
                _cost += child.Cost;
        }

        public override long Cost => _cost;

        public override int NextDoc()
        {
            // On the first call no child has been positioned yet, so all of them step to their
            // first doc.
            if (!_started)
            {
                _started = true;
                foreach (var child in _children)
                    Enqueue(child, child.NextDoc());
            }
            else
            {
                // Only the children on the previous Doc have to move; the queued ones are already
                // past it. Example: children on 3, 5 and 3 give Doc 3 with two children in
                // _current; if those move to 5 and 9, the next Doc is 5, again with two children.
                foreach (var child in _current)
                    Enqueue(child, child.NextDoc());
            }

            return TakeCurrent();
        }

        public override int Advance(int target)
        {
            // Also covers an exhausted iterator: Doc int.MaxValue is never below a target, so
            // nothing moves.
            if (Doc >= target)
                return Doc;

            if (!_started)
            {
                _started = true;
                foreach (var child in _children)
                    Enqueue(child, child.Advance(target));
                return TakeCurrent();
            }

            // Alle stromen die nog achter target staan, ophalen.
            foreach (var child in _current)
                Enqueue(child, child.Advance(target));
            // Cleared now so that the children just enqueued are not counted twice if the queue
            // loop has nothing to do.
            _current.Clear();

            // Queued heads below target are dequeued and advanced one at a time until the head is
            // at or past target.
            while (_queue.TryPeek(out var child, out var doc) && doc < target)
            {
                _queue.Dequeue();
                Enqueue(child, child.Advance(target));
            }

            return TakeCurrent();
        }

        public override double Score()
        {
            var score = 0.0;
            foreach (var child in _current)
                score += child.Score();
            return score;
        }

        public override void CollectPositions(List<int> output)
        {
            foreach (var child in _current)
                child.CollectPositions(output);
        }

        private void Enqueue(DocIterator child, int doc)
        {
            // A child that returns int.MaxValue is exhausted and is dropped for good.
            if (doc != int.MaxValue)
                _queue.Enqueue(child, doc);
        }

        private int TakeCurrent()
        {
            _current.Clear();
            // An empty queue means every child is exhausted, and the merged stream ends.
            if (!_queue.TryPeek(out _, out var doc))
                return Doc = int.MaxValue;

            // Drains every child whose key equals the head doc, so all children matching this doc
            // count toward Score.
            while (_queue.TryPeek(out var child, out var head) && head == doc)
            {
                _queue.Dequeue();
                _current.Add(child);
            }

            return Doc = doc;
        }
    }
}
