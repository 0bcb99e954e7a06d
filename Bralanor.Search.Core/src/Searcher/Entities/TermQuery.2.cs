/*
 * Represents a single-word search in a field and holds the word's resolved term ids for
 * extraction.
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
            // No ids means no containers. Otherwise it returns one container whose only list is
            // BacketIds itself, not a copy.
            if (BacketIds == null || !BacketIds.FastAny())
            {
                return new List<TermBacketContainer>(0);
            }
            TermBacketContainer container = new TermBacketContainer
            {
                TermBacketIds = new List<long>[] { BacketIds }
            };
            return new List<TermBacketContainer> { container };
        }
        /// <summary>
        /// Частота слова в тексте 
        /// </summary>
        public override long Freq { get; set; }
        public override string ToString()
        {
            // Field "*" prints the bare word, or an empty string if Word is null; other fields
            // print as field:word.
            if (Field == "*")
            {
                return Word ?? "";
            }
            else
            {
                return Field + ":" + Word;
            }
        }
        public override Query Clone()
        {
            // Only Field and Word are carried over, so Backet, BacketIds and Freq start unset on
            // the copy.
            return new TermQuery(Field, Word);
        }
    }
}
