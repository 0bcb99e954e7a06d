/*
 * Splits text into upper-case word tokens, recording for each its order among the words, start
 * index and length. The text is upper-cased, separators are overwritten with spaces of equal
 * length, and the word regex picks out the remaining runs. Because neither step changes the
 * length, indexes match those in the input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors
{
    public sealed class IndexWordSelectorOld : IWordSelector
    {
        /// <summary>
        /// Replaces a leading or trailing '-' or '/' and any run of '_' or '-' with as many spaces, so
        /// "A-B_C" yields three words.
        /// </summary>
        private static readonly Regex RegexReplace = new(@"(^[-/])|([-/]\z)|([_-]+)", RegexOptions.Compiled);
        private readonly Regex _regexWord;

        public IndexWordSelectorOld()
        {
            // Inside the brackets '^' is a literal, so a caret stays inside a word; underscores
            // also match \w but have already become spaces.
            _regexWord = new Regex(@"(?<word>[\w\d^_]+)", RegexOptions.Compiled);
        }

        public List<MatchWordToken> GetMatch(string text)
        {
            var textToUp = text.ToUpperInvariant();
            // Equal-length spaces keep offsets intact: "-AB" becomes " AB" and the word starts at
            // index 1.
            textToUp = RegexReplace.Replace(textToUp, r => new string(' ', r.Length));

            var matches = _regexWord.Matches(textToUp);

            var result = new List<MatchWordToken>(30);

            var position = 0;

            foreach (Match m in matches)
            {
                if (!m.Success) continue;

                var value = m.Value;

                // IsInterned only looks up the pool, so a word shares an existing interned
                // instance but never adds a new string to it.
                var interned = string.IsInterned(value);
                if (interned != null) value = interned;

                // For "A-B_C" this gives positions 0, 1 and 2 with start indexes 0, 2 and 4.
                result.Add(new MatchWordToken(value){_Position = position, _StartIndex = m.Index, _Length = m.Length});
                position++;
            }

            return result;
        }
    }
}
