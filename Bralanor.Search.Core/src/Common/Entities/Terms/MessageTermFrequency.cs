namespace Bralanor.Search.Core.Common.Entities.Terms
{
    /// <summary>
    /// Message's term frequency
    /// </summary>
    public sealed class MessageTermFrequency {
        /// <summary>
        /// Message's term frequency
        /// </summary>
        public MessageTermFrequency(TermFrequency termFrequency) {
            // Wraps the whole term as one match at index 0, position 0; termFrequency and its Term
            // must be non-null, since both this call and the Id read dereference them.
            MatchTermFound = new TermMatchFound(termFrequency);
            TermFrequency = termFrequency;
            var word = termFrequency?.Value;
            TermId = termFrequency.Value.Id;

            // A new record counts a single occurrence; further ones are added through Increment.
            Count = 1;
        }

        /// <summary>
        /// The term is taken from the match, so the match must carry a TermFrequency whose Term is
        /// set.
        /// </summary>
        public MessageTermFrequency(TermMatchFound matchTermFound) {
            MatchTermFound = matchTermFound;
            var termFrequency = matchTermFound.TermFrequency;
            TermFrequency = termFrequency;
            var word = termFrequency?.Value;
            TermId = termFrequency.Value.Id;
            Count = 1;
        }

        /// <summary>
        /// Term frequence
        /// </summary>
        public TermFrequency TermFrequency { get; set; }

        /// <summary>
        /// Match term found
        /// </summary>
        public TermMatchFound MatchTermFound { get; set; }

        /// <summary>
        /// Identifier
        /// </summary>
        public long TermId { get; private set; }

        /// <summary>
        /// Frequency
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// tfId
        /// </summary>
        public double TfIdf { get; set; }

        /// <summary>
        /// Increment by one
        /// </summary>
        public void Increment() {
            Count++;
        }

        /// <summary>
        /// Вcrement by count
        /// </summary>
        public void Increment(long count) {
            // The amount is added as given, so a negative count lowers the total.
            Count = Count + count;
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString() {
            return TermFrequency.Value.ToString();
        }
    }
}
