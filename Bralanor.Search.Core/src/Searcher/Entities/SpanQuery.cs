/*
 * Proximity query over two sub-queries with a distance and an in-order flag. ExtractTerms puts
 * every term id from both sides into one bucket, Freq is the smaller frequency of the two sides,
 * and ToString renders "left /N right" when in order or "left ~N right" when not, wrapping boolean
 * sub-queries in parentheses. Clone copies both sides in depth.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public sealed class SpanQuery : Query
    {
        public string Field { get; set; }
        public int Distance { get; set; }
        public bool InOrder { get; set; }
        public Query Left { get; set; }
        public Query Right { get; set; }

        /// <summary>
        /// InOrder is false unless set afterwards.
        /// </summary>
        public SpanQuery(string field, Query left, Query right, int distance)
        {
            Field = field;
            Distance = distance;
            Left = left;
            Right = right;
        }

        internal override IEnumerable<TermBacketContainer> ExtractTerms()
        {
            var termBackets = new List<TermBacketContainer>();
            // All buckets of both sides go into one flat list, so the bucket boundaries of each
            // side are lost.
            var backetTermIds = new List<long>();
            foreach (var backet in Left.ExtractTerms())
            {
                foreach (var termIds in backet.TermBacketIds)
                {
                    backetTermIds.AddRange(termIds);
                }
            }

            foreach (var backet in Right.ExtractTerms())
            {
                foreach (var termIds in backet.TermBacketIds)
                {
                    backetTermIds.AddRange(termIds);
                }
            }

            // When neither side yields any ids, an empty list is returned instead of a container
            // with an empty bucket.
            if (backetTermIds.FastAny())
            {
                var termBacket = new TermBacketContainer { TermBacketIds = new[] { backetTermIds } };
                termBackets.Add(termBacket);
            }
            return termBackets;
        }

        public override long Freq
        {
            get => GetFreq();
            // The value is always derived from the two sides, so assignments are ignored.
            set { }
        }

        public long GetFreq()
        {
            // Left 10 and Right 4 give 4; on a tie, Right's equal value is returned.
            if (Left.Freq < Right.Freq)
            {
                return Left.Freq;
            }

            return Right.Freq;
        }

        public override string ToString()
        {
            var symbol = InOrder ? "/" : "~";
            var leftS = Left.ToString();

            if (Left is BooleanQuery)
            {
                leftS = "(" + leftS + ")";
            }

            var rightS = Right.ToString();
            if (Right is BooleanQuery)
            {
                rightS = $"({Right})";
            }

            // For Left "a", Right "b", Distance 3 and InOrder true, the text is "a /3 b".
            return $"{leftS} {symbol}{Distance} {rightS}";
        }

        public override Query Clone()
        {
            return new SpanQuery(Field, Left.Clone(), Right.Clone(), Distance) { InOrder = InOrder };
        }
    }
}
