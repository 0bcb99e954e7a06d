namespace Bralanor.Search.Core.Common.Entities.Terms
{
    /// <summary>
    /// Абстрактное совпадение найденное в тексте
    /// </summary>
    public sealed class TermMatchFound {
        /// <summary>
        /// Term frequency
        /// </summary>
        public TermFrequency TermFrequency { get; private set; }

        /// <summary>
        /// Normalized value
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Found start index
        /// </summary>
        public int StartIndex { get; private set; }

        /// <summary>
        /// Found length
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Найдено место
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Constructors
        /// </summary>
        public TermMatchFound(TermFrequency termFrequency, string value, int startIndex, int length, int position)
        {
            // Nothing is validated here; StartIndex, Length and Position are stored exactly as
            // passed.
            TermFrequency = termFrequency;
            Value = value;
            StartIndex = startIndex;
            Length = length;
            Position = position;
        }

        /// <summary>
        /// Treats the whole normalized word as the match: start 0, length of the word, position 0.
        /// The TermFrequency, its Term and the word text must all be non-null.
        /// </summary>
        public TermMatchFound(TermFrequency termFrequency) : this(termFrequency, termFrequency.Value.Value, 0, termFrequency.Value.Value.Length, 0) {
        }
    }
}
