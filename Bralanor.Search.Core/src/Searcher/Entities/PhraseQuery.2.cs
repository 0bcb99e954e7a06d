/*
 * Models a phrase search over a field and keeps the resolved term buckets, which ExtractTerms
 * turns into one container with an id list per bucket. Small internal holders for phrase matching
 * state and found positions sit beside it.
 */
using System.Linq;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public class PhraseQuery : Query
    {
        public string Field { get; set; }
        public string Text { get; }

        public PhraseQuery(string field, string text)
        {
            Field = field;
            Text = text;
        }

        internal TermBacket[] Backets { get; set; }
        /// <summary>
        /// Returns no containers while Backets is unset or empty. Otherwise it returns one
        /// container whose id lists follow Backets order, so three buckets give three lists.
        /// </summary>
        internal override IEnumerable<TermBacketContainer> ExtractTerms()
        {
            if (Backets == null || !Backets.FastAny())
            {
                return new List<TermBacketContainer>(0);
            }
            return new List<TermBacketContainer> {
                new TermBacketContainer
                {
                    TermBacketIds = Backets.Select(x => x.TermIds).ToArray()
                }
            };
        }

        /// <summary>
        /// Частота слова в тексте 
        /// </summary>
        public override long Freq { get; set; }
        public override string ToString()
        {
            // Field "*" prints the bare text, or an empty string if Text is null; any other field
            // prints as field:text.
            if (Field == "*")
            {
                return Text ?? "";
            }
            else
            {
                return Field + ":" + Text;
            }
        }
        /// <summary>
        /// Backets is copied into a new array that holds the same TermBacket objects, and Freq is
        /// carried over.
        /// </summary>
        public override Query Clone()
        {
            var query = new PhraseQuery(Field, Text)
            {
                Backets = new List<TermBacket>(Backets ?? new TermBacket[0]).ToArray(),
                Freq = Freq,
            };
            return query;
        }
    }
    internal sealed class PhraseQueryContext
    {
        public int Slop;
        public List<PhraseFoundPosition> Positions = new List<PhraseFoundPosition>();
        public List<long>[] backetIds;
        public string field;
        public bool InDirection;
        public bool ShowHighlight { get; set; }
        public List<IndexFieldTerm> Prev;
        public TermBacket[] backets;
        public IDictionary<long, FindTermResult> DocTerms;
    }
    internal sealed class PhraseBacket
    {
        /// <summary>
        /// Collection of terms (Splitted by '|' to array and converted to TermIds)
        /// </summary>
        public List<long> TermdIds;
    }
    internal sealed class PhraseFoundPosition
    {
        public int Start;
        public int End;
        public int Distance;
    }
}
