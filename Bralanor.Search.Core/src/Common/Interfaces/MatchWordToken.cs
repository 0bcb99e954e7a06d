namespace Bralanor.Search.Core.Common.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// One token found in a text by a word selector: the word, its position among the tokens and
    /// its place in the text.
    /// </summary>
    public sealed class MatchWordToken
    {
        public string _Word;
        public int _Position;
        public int _StartIndex;
        public int _Length;

        public MatchWordToken(string word) : this(word, false)
        {
        }

        /// <summary>
        /// Selectors pass the word already upper-cased with isUpperCase set; otherwise it is
        /// upper-cased here. Original keeps the text as given.
        /// </summary>
        public MatchWordToken(string word, bool isUpperCase)
        {
            Original = word;
            _Word = isUpperCase ? word : word?.ToUpperInvariant();
            CorrectedWord = _Word;
        }

        public string Word => _Word;

        public string Original { get; set; }

        public string CorrectedWord { get; set; }

        public bool IsCorrectedWord { get; set; }

        public string Symbols { get; set; }

        public MatchTokenType Type { get; set; }

        public List<MatchWordToken> Children { get; set; }

        public override string ToString() => _Word;
    }
}
