/*
 * Single-word query on a field. ExtractTerms returns one container whose only bucket is BacketIds,
 * or an empty list when there are no ids. ToString gives "field:word", or just the word when the
 * field is "*". Clone copies Field and Word only, so the copy starts without Backet, BacketIds or
 * Freq.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public sealed class TermQuery : Query
    {
        public string Field { get; set; }

        public string Word { get; }
        public List<string> Backet { get; set; }

        public List<long> BacketIds { get; set; }

        public TermQuery(string field, string word)
        {
            Field = field;
            Word = word;
        }

        internal override IEnumerable<TermBacketContainer> ExtractTerms()
        {
            if (BacketIds == null || !BacketIds.FastAny<long>())
            {
                return new List<TermBacketContainer>(0);
            }

            // BacketIds is placed in the container by reference, so changes to the list show in
            // both.
            var termBacket = new TermBacketContainer { TermBacketIds = new[] { BacketIds } };
            var termBackets = new List<TermBacketContainer> { termBacket };

            return termBackets;
        }

        public override long Freq { get; set; }

        public override string ToString()
        {
            if (Field == "*")
            {
                return Word ?? "";
            }

            return Field + ":" + Word;
        }

        public override Query Clone()
        {
            return new TermQuery(Field, Word);
        }
    }
}
