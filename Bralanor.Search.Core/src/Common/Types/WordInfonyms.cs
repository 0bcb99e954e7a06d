/*
 * Holds the six related-word lists for one head word, filled by WordInfonymsRepository from one
 * line's fields; a new instance has all lists null.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Types
{
    public class WordInfonyms
    {
        public ICollection<string> Synonyms { get; set; }

        public ICollection<string> Antonyms { get; set; }

        public ICollection<string> Hyperonyms { get; set; }

        public ICollection<string> Hyponyms { get; set; }

        public ICollection<string> Holonyms { get; set; }

        public ICollection<string> Meronyms { get; set; }
    }
}
