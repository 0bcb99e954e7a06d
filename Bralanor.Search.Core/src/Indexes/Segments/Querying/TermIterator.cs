/*
 * Iterates the docs of one term id in one source, filtered to the fields the query searches. The
 * postings' FieldMask is tested against the query mask, and docs with no overlap are stepped past.
 * Score passes the term's IDF, its in-doc frequency and the doc length to BM25. CollectPositions
 * returns only the (field, position) pairs whose field bit is in the mask. Example: searching
 * fields 0 and 2 gives mask 5, so a pair in field 1 (bit 2) is dropped.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Segmentnummers van één zoek-id in één bron. Documenten waarin de term alleen in
    /// niet-doorzochte velden voorkomt, worden overgeslagen.
    /// </summary>
    internal sealed class TermIterator : DocIterator
    {
        private readonly IPostings _postings;
        private readonly ulong _fieldMask;
        private readonly double _idf;
        private readonly Bm25Scorer _scorer;
        private readonly ISegmentSource _source;
        /// <summary>
        /// Scratch list reused on every call, so no allocation per doc.
        /// </summary>
        private readonly List<int> _positions = new();

        public TermIterator(IPostings postings, ulong fieldMask, double idf, Bm25Scorer scorer, ISegmentSource source)
        {
            _postings = postings;
            _fieldMask = fieldMask;
            _idf = idf;
            _scorer = scorer;
            _source = source;
        }

        public override long Cost => _postings.DocumentFrequency;

        public override int NextDoc() => Doc = SkipOtherFields(_postings.NextDoc());

        public override int Advance(int target)
        {
            // Advance never moves backwards. A target at or below the current doc returns it
            // unchanged.
            if (Doc >= target)
                return Doc;
            return Doc = SkipOtherFields(_postings.Advance(target));
        }

        /// <summary>
        /// Uses Doc for the length, so it is valid only while the iterator sits on a doc.
        /// </summary>
        public override double Score() => _scorer.Score(_idf, _postings.Frequency, _source.GetLength(Doc));

        public override void CollectPositions(List<int> output)
        {
            _postings.ReadPositions(_positions);
            // Posities van niet-doorzochte velden overslaan.
            for (var i = 0; i + 1 < _positions.Count; i += 2)
            {
                if ((_fieldMask & (1UL << _positions[i])) != 0)
                {
                    output.Add(_positions[i]);
                    output.Add(_positions[i + 1]);
                }
            }
        }

        /// <summary>Slaat segmentnummers over waarvan de term alleen in niet-doorzochte velden voorkomt.</summary>
        private int SkipOtherFields(int doc)
        {
            // Loops until a doc touches a searched field or the postings are exhausted.
            while (doc != int.MaxValue && (_postings.FieldMask & _fieldMask) == 0)
                doc = _postings.NextDoc();
            return doc;
        }
    }
}
