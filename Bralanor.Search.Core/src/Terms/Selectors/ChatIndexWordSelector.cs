/*
 * Splits text into word and object tokens. The text is upper-cased, edge hyphens or slashes and
 * runs of underscores or hyphens become spaces, and each regex match becomes a token carrying its
 * running position and its start and length.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors
{
    public sealed class ChatIndexWordSelector : IWordSelector
    {
        /// <summary>
        /// Matches either a braced run like {abc}, taking the inside as obj, or a word of letters,
        /// digits and hyphens with optional dot-joined parts such as A.B.C.
        /// </summary>
        private static readonly Regex RegexWord = new Regex
            ("(({)(?<obj>[^}]+)(}))|(?<word>([\\w\\d-]+(\\.[\\w\\d-]+)*)+)", RegexOptions.Compiled);

        private static readonly Regex RegexReplace = new Regex("(^[-/])|([-/]\\z)|([_-]+)", RegexOptions.Compiled);


        public List<MatchWordToken> GetMatch(string text)
        {
            var normText = text.ToUpperInvariant();
            // Offsets below refer to this replaced text. A run such as __ collapses to one space,
            // so offsets can differ from those in the input.
            normText = RegexReplace.Replace(normText, " ");


            var mc = RegexWord.Matches(normText);
            var result = new List<MatchWordToken>(30);

            var index = 0;
            foreach (Match m in mc)
            {
                if (!m.Success) continue;
                var gr = m.Groups;
                var word = gr["word"];
                var obj = gr["obj"];
                var wordValue = word.Value;
                if (string.IsNullOrEmpty(obj.Value))
                {
                    result.Add(new MatchWordToken(wordValue)
                    {
                        _Position = index, _StartIndex = word.Index,
                        _Length = word.Length, Type = MatchTokenType.Word
                    });
                }
                else
                {
                    var objValue = obj.Value;
                    // Reuses the interned instance of the object text when there is one.
                    objValue = string.IsInterned(objValue) ?? obj.Value;
                    result.Add(new MatchWordToken(objValue)
                    {
                        _Position = index, _StartIndex = obj.Index,
                        _Length = obj.Length, Type = MatchTokenType.Object
                    });
                }

                index++;
            }

            return result;
        }
    }
}
