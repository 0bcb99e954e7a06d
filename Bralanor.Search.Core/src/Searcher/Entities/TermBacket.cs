using System.Collections.Generic;
using Bralanor.Search.Core.Common.Entities.Terms;

namespace Bralanor.Search.Core.Searcher.Entities
{
    /// <summary>
    /// One bucket of alternative words; PhraseQuery.ExtractTerms turns each bucket's TermIds into
    /// one id list.
    /// </summary>
    internal sealed class TermBacket
    {
        public Term OriginalTerm;
        /// <summary>
        /// Collection of words (Splitted by '|' to array)
        /// </summary>
        public List<string> Terms;
        /// <summary>
        /// Collection of terms (Splitted by '|' to array and converted to TermIds)
        /// </summary>
        public List<long> TermIds;

        /// <summary>
        /// Частота слова в тексте 
        /// </summary>
        public long Freq;
    }
}
