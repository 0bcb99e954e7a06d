/*
 * Splits text into uppercase runs of word characters after collapsing whitespace, then passes each
 * run through ReplaceNonRussianWords. Runs that fail its checks become "*" but still take a
 * position.
 */
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors;

public class ClusteringWordSelector : IWordSelector
{
  private static readonly Regex _regexWord = new Regex("(?<word>[\\w\\d]+)", RegexOptions.Compiled);

  public List<MatchWordToken> GetMatch(string text)
  {
    // Collapsing whitespace first means _StartIndex and _Length refer to this shortened text, not
    // to the caller's original string.
    text = Regex.Replace(text, "\\s+", " ");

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
  /// <summary>
  /// A check accepts a term only when its first match covers the whole term: "ДОМ" and "ABCD" are
  /// kept, "ABC" and "ABC1" become "*", and "1234567" is kept while "12345" becomes "*".
  /// </summary>
  private static string ReplaceNonRussianWords(string term)
  {
    var reRus = Regex.Match(term, "[ёЁа-яА-Я-]+");
    if (reRus.Success)
    {
      if (reRus.Length == term.Length) return term;
    }
    var reEng = Regex.Match(term, "[a-zA-Z-]+");
    if (reEng.Length > 3 && reEng.Success && reEng.Length == term.Length) return term;

    // номера
    var re = Regex.Match(term, @"[-\d]+");
    if (re.Length > 6 && re.Success && re.Length == term.Length)
      return re.Value.Replace("-", "").Replace(" ", "");
    return "*";
  }
}
