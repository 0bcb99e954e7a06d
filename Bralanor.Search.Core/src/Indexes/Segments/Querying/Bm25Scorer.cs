/*
 * Scores a term hit in a document with BM25: the constructor fixes the document count and the
 * average length, Idf turns a document frequency into a weight, and Score scales that weight by
 * frequency and length.
 */
using System;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Okapi BM25 with the index-wide document count and average document length.
    /// </summary>
    internal sealed class Bm25Scorer
    {
        private readonly double _k1;
        private readonly double _b;
        private readonly long _documentCount;
        private readonly double _averageLength;

        public Bm25Scorer(double k1, double b, long documentCount, long totalLength)
        {
            _k1 = k1;
            _b = b;
            _documentCount = documentCount;
            // The average is at least 1.0, so Score never divides by zero.
            _averageLength = documentCount > 0 ? Math.Max(1.0, (double)totalLength / documentCount) : 1.0;
        }

        /// <summary>
        /// ln(1 + (N - df + 0.5) / (df + 0.5)), never negative.
        /// </summary>
        public double Idf(long documentFrequency)
        {
            // For 100 documents and df 10: ln(1 + 90.5 / 10.5) ≈ 2.26.
            return Math.Log(1.0 + (_documentCount - documentFrequency + 0.5) / (documentFrequency + 0.5));
        }

        public double Score(double idf, int frequency, int length)
        {
            // At average length, norm is k1; with k1 1.2 and frequency 2, the result is idf ×
            // 1.375.
            var norm = _k1 * (1.0 - _b + _b * length / _averageLength);
            return idf * frequency * (_k1 + 1.0) / (frequency + norm);
        }
    }
}
