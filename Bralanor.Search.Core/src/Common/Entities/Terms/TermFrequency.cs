/*
 * Specializes the generic Frequency base for Term values, passing the term and optional status on
 * and printing the term's word.
 */
namespace Bralanor.Search.Core.Common.Entities.Terms
{
    /// <summary>
    /// Term frequency
    /// </summary>
    public sealed class TermFrequency: Frequency<Term> {
        public TermFrequency(Term value): base(value) {
        }

        public TermFrequency(Term value, Status status) : base(value, status) {
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString() {
            // A null word prints as an empty string; Value itself must not be null here.
            return Value.Value ?? "";
        }
    }
}
