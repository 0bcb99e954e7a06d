/*
 * Splits text into uppercase runs of word characters and keeps only those made wholly of Cyrillic
 * letters, hyphens and digits. Dropped runs take no position, and _StartIndex and _Length refer to
 * the match in the uppercased text, with whitespace left as it was.
 */
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors;

public class RegexWordSelector : IWordSelector
{
  private static readonly Regex _regexWord =
      new Regex("(?<word>[\\w\\d]+)", RegexOptions.Compiled);
  public List<MatchWordToken> GetMatch(string text)
  {
    var upperInvariant = text.ToUpperInvariant();
    var matchCollection = _regexWord.Matches(upperInvariant);
    var result = new List<MatchWordToken>(matchCollection.Count);
    var position = 0;


    foreach (Match match in matchCollection)
    {
      if (match.Success)
      {
        var g_word = match.Groups["word"];
        var term = g_word.Value;
        term = Regex.Replace(term, @"(^[-/])|([-/]\z)", " ");
        term = ReplaceNonRussianWords(term);
        // In "ДОМ HOUSE САД", HOUSE is skipped, so ДОМ gets position 0 and САД position 1.
        if (string.IsNullOrEmpty(term)) continue;
        var matchWordToken =
          new MatchWordToken(term)
          {
            _Position = position,
            _StartIndex = g_word.Index,
            _Length = g_word.Length,
            Symbols = match.Groups["symb"].Value
          };
        result.Add(matchWordToken);
        position++;
      }
    }

    return result;
  }
  private static string ReplaceNonRussianWords(string term)
  {
    // A term is kept only when the first match spans all of it, so "ДОМ12" stays while "ДОМA",
    // with a Latin A, does not.
    var reRus = Regex.Match(term, "[ёЁа-яА-Я-\\d]+");
    if (reRus.Success)
    {
      if (reRus.Length == term.Length) return term;
    }
    // не рус. слова выкидываем из индекса
    return default;
  }

}
