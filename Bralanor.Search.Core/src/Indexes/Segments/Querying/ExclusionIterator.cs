using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// NOT: de hoofdselector zonder de segmentnummers van de uitgesloten selector.
    /// </summary>
    internal sealed class ExclusionIterator : DocIterator
    {
        private readonly DocIterator _main;
        private readonly DocIterator _excluded;

        public ExclusionIterator(DocIterator main, DocIterator excluded)
        {
            _main = main;
            _excluded = excluded;
        }

        /// <summary>
        /// Exclusion can only remove docs, so the cost of the main stream is an upper bound.
        /// </summary>
        public override long Cost => _main.Cost;

        public override int NextDoc()
        {
            return Doc = Skip(_main.NextDoc());
        }

        public override int Advance(int target)
        {
            if (Doc >= target)
                return Doc;
            return Doc = Skip(_main.Advance(target));
        }

        public override double Score() => _main.Score();

        public override void CollectPositions(List<int> output) => _main.CollectPositions(output);

        /// <summary>
        /// Gaat door met de hoofdselector tot een segmentnummer niet door de uitgesloten selector bestreken wordt.
        /// </summary>
        private int Skip(int doc)
        {
            while (doc != int.MaxValue)
            {
                // The excluded stream only ever moves forward, so it is advanced only when it lags
                // behind doc.
                var excluded = _excluded.Doc < doc ? _excluded.Advance(doc) : _excluded.Doc;
                if (excluded != doc)
                    return doc;
                doc = _main.NextDoc();
            }
            return doc;
        }
    }
}
