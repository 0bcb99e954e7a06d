/*
 * Matches exact phrases. A conjunction over the per-word iterators finds docs that contain every
 * word, and HasPhrase then checks positions. For each (field, position) pair of the first word,
 * word w must occur in the same field at position + w. Example: first word at (2,10) needs the
 * second word at (2,11) and the third at (2,12). Docs that fail are skipped with further NextDoc
 * calls on the conjunction.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Zinsegment: de positiedata van een document worden achteraf gecontroleerd.
    /// Het zoeken naar documenten met alle termen wordt gedelegeerd aan een conjunctie.
    /// </summary>
    internal sealed class PhraseIterator : DocIterator
    {
        private readonly DocIterator[] _words;
        private readonly ConjunctionIterator _all;
        private readonly List<int> _first = new();
        private readonly List<int> _buffer = new();

        /// <summary>Voor elke verdere term de sleutels van zijn (veld, positie)-paren.</summary>
        private readonly HashSet<long>[] _following;

        public PhraseIterator(DocIterator[] words)
        {
            _words = words;
            _all = new ConjunctionIterator(words);
            _following = new HashSet<long>[words.Length];
            for (var i = 1; i < words.Length; i++)
                _following[i] = new HashSet<long>();
        }

        public override long Cost => _all.Cost;

        public override int NextDoc() => Doc = Confirm(_all.NextDoc());

        public override int Advance(int target)
        {
            if (Doc >= target)
                return Doc;
            return Doc = Confirm(_all.Advance(target));
        }

        public override double Score() => _all.Score();

        public override void CollectPositions(List<int> output) => _all.CollectPositions(output);

        private int Confirm(int doc)
        {
            while (doc != int.MaxValue && !HasPhrase())
                doc = _all.NextDoc();
            return doc;
        }

        private bool HasPhrase()
        {
            _first.Clear();
            _words[0].CollectPositions(_first);
            // When the first word gives no pairs in searched fields, the doc is accepted without a
            // position check.
            if (_first.Count == 0)
                return true; // de term komt alleen in niet-doorzochte velden voor

            // Elke verdere term noteert zijn (veld, positie)-paren.
            for (var i = 1; i < _words.Length; i++)
            {
                _buffer.Clear();
                _words[i].CollectPositions(_buffer);
                var following = _following[i];
                // The sets are reused for every doc and must be cleared, or positions from earlier
                // docs would produce false matches.
                following.Clear();
                // Positions come as a flat list of field, position pairs. Stepping by two with j +
                // 1 < Count ignores a trailing odd value.
                for (var j = 0; j + 1 < _buffer.Count; j += 2)
                    following.Add(Key(_buffer[j], _buffer[j + 1]));
            }

            for (var i = 0; i + 1 < _first.Count; i += 2)
            {
                var field = _first[i];
                var position = _first[i + 1];

                var match = true;
                for (var w = 1; w < _words.Length && match; w++)
                    match = _following[w].Contains(Key(field, position + w));
                if (match)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The field goes in the high 32 bits and the position, as unsigned, in the low 32, so each
        /// pair gives one distinct long.
        /// </summary>
        private static long Key(int field, int position) => ((long)field << 32) | (uint)position;
    }
}
