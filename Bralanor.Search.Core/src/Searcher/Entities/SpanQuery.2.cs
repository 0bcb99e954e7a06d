/*
 * Represents a proximity search between two subqueries within Distance, optionally in order. Term
 * extraction, frequency, text form and cloning all defer to Left and Right, so either side can
 * itself be a boolean or span query.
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

        public SpanQuery(string field, Query left, Query right, int distance)
        {
            this.Field = field;
            this.Distance = distance;
            this.Left = left;
            this.Right = right;
        }

        /// <summary>
        /// Flattens every id list from both sides into one list inside a single container, which
        /// loses the side and bucket each id came from. When both sides yield no ids, it returns no
        /// containers.
        /// </summary>
        internal override IEnumerable<TermBacketContainer> ExtractTerms()
        {
            var containers = new List<TermBacketContainer>();

            var idList = new List<long>();
            foreach (var subContainers in Left.ExtractTerms())
            {
                foreach (var ids in subContainers.TermBacketIds)
                {
                    idList.AddRange(ids);
                }
            }
            foreach (var subContainers in Right.ExtractTerms())
            {
                foreach (var ids in subContainers.TermBacketIds)
                {
                    idList.AddRange(ids);
                }
            }
            if (idList.FastAny())
            {
                var result = new TermBacketContainer
                {
                    TermBacketIds = new List<long>[] { idList }
                };
                containers.Add(result);
            }
            return containers;
        }
        /// <summary>
        /// Частота слова в тексте 
        /// </summary>
        public override long Freq { get => GetFreq(); set { } }
        /// <summary>
        /// Takes the smaller of the two side frequencies, so 5 and 8 give 5; the Freq setter
        /// ignores assigned values.
        /// </summary>
        public long GetFreq()
        {
            if (Left.Freq < Right.Freq)
            {
                return Left.Freq;
            }
            return Right.Freq;
        }
        public override string ToString()
        {
            // InOrder picks "/" and otherwise "~". For example, Left a, Right b, Distance 3 and
            // InOrder false give "a ~3 b", and a boolean side is wrapped in parentheses.
            string temp = InOrder ? "/" : "~";
            string leftString = Left.ToString();
            if (Left is BooleanQuery)
                leftString = "(" + leftString + ")";
            string rightString = Right.ToString();
            if (Right is BooleanQuery)
                rightString = $"({Right})";
            return $"{leftString} {temp}{Distance} {rightString}";
        }

        public override Query Clone()
        {
            // Both sides are deep-cloned, and InOrder is copied separately because the constructor
            // does not take it.
            return new SpanQuery(Field, Left.Clone(), Right.Clone(), Distance) { InOrder = InOrder };
        }
    }
}
