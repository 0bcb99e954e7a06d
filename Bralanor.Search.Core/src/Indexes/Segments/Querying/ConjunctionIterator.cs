using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// AND: only the docs on which every child stands. The cheapest child leads and the others
    /// are advanced to it in turn.
    /// </summary>
    internal sealed class ConjunctionIterator : DocIterator
    {
        private readonly DocIterator[] _children;

        public ConjunctionIterator(IEnumerable<DocIterator> children)
        {
            _children = children.OrderBy(x => x.Cost).ToArray();
        }

        public override long Cost => _children[0].Cost;

        public override int NextDoc() => Doc = Align(_children[0].NextDoc());

        public override int Advance(int target)
        {
            if (Doc >= target)
                return Doc;
            return Doc = Align(_children[0].Advance(target));
        }

        public override double Score()
        {
            var score = 0.0;
            foreach (var child in _children)
                score += child.Score();
            return score;
        }

        public override void CollectPositions(List<int> output)
        {
            foreach (var child in _children)
                child.CollectPositions(output);
        }

        private int Align(int doc)
        {
            var i = 1;
            while (doc != int.MaxValue && i < _children.Length)
            {
                var other = _children[i].Doc < doc ? _children[i].Advance(doc) : _children[i].Doc;
                if (other == doc)
                {
                    i++;
                    continue;
                }
                // A child passed doc: the lead catches up with it and every child is checked again.
                doc = _children[0].Advance(other);
                i = 1;
            }
            return doc;
        }
    }
}
