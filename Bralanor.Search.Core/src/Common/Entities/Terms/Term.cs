using System.Threading;

namespace Bralanor.Search.Core.Common.Entities.Terms {
    /// <summary>
    /// Term
    /// </summary>
    public sealed class Term {
        /// <summary>
        /// Кол-во
        /// </summary>
        private int _count;

        /// <summary>
        /// Default value
        /// </summary>
        public Term() {
            // A new term starts at one occurrence.
            _count = 1;
        }

        public Term(int count) {
            _count = count;
        }

        public long Count => _count;

        /// <summary>
        /// Идентификатор
        /// </summary>
        public long Id;

        /// <summary>
        /// Слово 
        /// </summary>
        public string Value;

        /// <summary>
        /// Increment count thread-safe.
        /// Increments only counte < 2147483646 - with synhronization
        /// </summary>
        public void Increment() {
            // Counting stops at 2147483646, one below int.MaxValue, so the int does not wrap to
            // negative; the increment itself is atomic across threads.
            if (_count < 2147483646) {
                Interlocked.Increment(ref _count);
            }
        }

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString() {
            return $"{Id}:{Value}";
        }
    }
}
