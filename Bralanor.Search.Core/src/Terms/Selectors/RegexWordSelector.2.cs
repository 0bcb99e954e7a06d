/*
 * Finds runs of word characters in the uppercased text and keeps only those made entirely of
 * Cyrillic letters, digits and hyphens. Positions are counted over the kept tokens only. For
 * example, "Привет world 42" keeps ПРИВЕТ at position 0 and 42 at position 1, and drops WORLD.
 */
using Bralanor.Search.Core.Common.Interfaces;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Terms.Selectors;

public class RegexWordSelector : IWordSelector
{
    private static readonly Regex _regexWord = new Regex(@"(?<word>[\w\d]+)", RegexOptions.Compiled);

    public List<MatchWordToken> GetMatch(string text)
    {
        string upperText = text.ToUpperInvariant();

        // Start indices come from the match groups, so they point into the uppercased text.
        var matches = _regexWord.Matches(upperText);

        List<MatchWordToken> list = new(matches.Count);
        int position = 0;
        foreach (Match match in matches)
        {
            if (!match.Success) continue;
            var grp = match.Groups["word"];
            var term = grp.Value;
            //убираем символы в начале и конце слова
            term = Regex.Replace(term, "(^[-/])|([-/]\\z)", " ");
            term = ReplaceNonRussianWords(term);
            // A null result means the word mixed in other characters, so the word is dropped
            // without taking a position.
            if (string.IsNullOrEmpty(term))
                continue;

            var tokenWord = new MatchWordToken(term)
            {
                _Position = position,
                _StartIndex = grp.Index,
                _Length = grp.Length,
                Symbols = match.Groups["symb"].Value
            };
            list.Add(tokenWord);

            position++;
        }
        return list;
    }

    /// <summary>
    /// Оставляет слово, только если оно целиком состоит из русских букв, цифр и дефисов
    /// </summary>
    /// <returns>Слово или null</returns>
    private static string ReplaceNonRussianWords(string term)
    {
        // Regex.Match finds only the first run of allowed characters. A term is therefore kept
        // only when that first run covers the whole term, and "abcЖ" is rejected because its first
        // run is just "Ж".
        Match match = Regex.Match(term, @"[ёЁа-яА-Я-\d]+");
        if (match.Success && match.Length == term.Length)
        {
            return term;
        }

        return null;
    }
}
