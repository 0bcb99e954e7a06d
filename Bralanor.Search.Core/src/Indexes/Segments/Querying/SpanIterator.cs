/*
 * Finds docs where the left and right subqueries both occur within a token distance. A conjunction
 * over the two finds candidate docs, and IsNear then compares every left position with every right
 * position in the same field. With _inOrder the gap must be strictly positive, so right comes
 * after left. Without it, the absolute gap counts. Example: left (1,5) and right (1,8) at distance
 * 3 give a gap of 3 and match; right (1,4) gives -1 and matches only when order is not required.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// SpanQuery: twee selectors met een maximale afstand tussen hun posities.
    /// De tolerantie-eis in tokens wordt hier achteraf uitgerekend uit de positiedata,
    /// omdat posities en segmentnummers in verschillende stromen staan.
    /// </summary>
    internal sealed class SpanIterator : DocIterator
    {
        private readonly DocIterator _left;
        private readonly DocIterator _right;
        private readonly ConjunctionIterator _both;
        private readonly int _distance;
        private readonly bool _inOrder;
        private readonly List<int> _leftPositions = new();
        private readonly List<int> _rightPositions = new();

        public SpanIterator(DocIterator left, DocIterator right, int distance, bool inOrder)
        {
            _left = left;
            _right = right;
            _distance = distance;
            _inOrder = inOrder;
            // Candidate docs come from this conjunction; left and right are read for positions
            // only at the doc it reports.
            _both = new ConjunctionIterator(new[] { left, right });
        }

        public override long Cost => _both.Cost;

        public override int NextDoc() => Doc = Confirm(_both.NextDoc());

        public override int Advance(int target)
        {
            if (Doc >= target)
                return Doc;
            return Doc = Confirm(_both.Advance(target));
        }

        public override double Score() => _both.Score();

        public override void CollectPositions(List<int> output) => _both.CollectPositions(output);

        private int Confirm(int doc)
        {
            // Rejected docs are passed over by stepping the conjunction until a doc passes or the
            // stream ends.
            while (doc != int.MaxValue && !IsNear())
                doc = _both.NextDoc();
            return doc;
        }

        private bool IsNear()
        {
            _leftPositions.Clear();
            _rightPositions.Clear();
            _left.CollectPositions(_leftPositions);
            _right.CollectPositions(_rightPositions);
            // When either side gives no position pairs, the doc is accepted without a distance
            // check.
            if (_leftPositions.Count == 0 || _rightPositions.Count == 0)
                return true; // de twee termen zijn in andere velden gevonden

            // Posities hebben de vorm (veld, positie).
            for (var li = 0; li + 1 < _leftPositions.Count; li += 2)
            {
                for (var ri = 0; ri + 1 < _rightPositions.Count; ri += 2)
                {
                    // Positions in different fields never count as near.
                    if (_leftPositions[li] != _rightPositions[ri])
                        continue;
                    var gap = _rightPositions[ri + 1] - _leftPositions[li + 1];
                    // A gap of 0 fails the ordered test but passes the unordered one when the
                    // distance is at least 0.
                    if (_inOrder ? gap > 0 && gap <= _distance : Math.Abs(gap) <= _distance)
                        return true;
                }
            }

            return false;
        }
    }
}
