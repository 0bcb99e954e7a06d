/*
 * Tokenises text for highlighting by scanning the uppercased string one character at a time. A run
 * of letters or digits becomes a word token, and a '.', ',' or '!' that directly ends a word
 * becomes a Symbol token of its own. Positions count words and symbols together. string.IsInterned
 * swaps a term for an already interned copy without adding new strings to the pool.
 */
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors;

public sealed class HighlightWordSelector : IWordSelector
{
  public List<MatchWordToken> GetMatch(string text)
  {
    var upperInvariant = text.ToUpperInvariant();
    var capacity = 30;
    if (text.Length > 50000) capacity = 100;

    var result = new List<MatchWordToken>(capacity);

    var count = text.Length;
    int firstSymIndex = 0;
    int symCount = 0;
    var isWord = false;
    var wordIndex = 0;

    MatchWordToken matchWordToken = null;

    for (int i = 0; i < count; i++)
    {
      var c = upperInvariant[i];
      if (char.IsLetterOrDigit(c))
      {
        if (isWord == false)
        {
          // firstSymIndex marks the word's first character and symCount its latest one, so a
          // word's length is symCount + 1 - firstSymIndex.
          firstSymIndex = symCount = i;
          isWord = true;
        }
        else
        {
          symCount = i;
        }
      }
      else
      {

        if (isWord)
        {
          isWord = false;
          var len = (symCount + 1 - firstSymIndex);
          var term = upperInvariant.Substring(firstSymIndex, len);
          var s = string.IsInterned(term);
          if (s != null) term = s;

          matchWordToken = new MatchWordToken(term, true)
          {
            _Position = wordIndex,
            _StartIndex = firstSymIndex,
            _Length = len
          };
          result.Add(matchWordToken);
          firstSymIndex = i;
          wordIndex++;

          // добавляем в токены знаки препинания (.,!), так как
          // в запросе они могут присутствовать
          switch (c)
          {
            case '.':
            case ',':
            case '!':
              matchWordToken = new MatchWordToken($"{c}", true)
              {
                _Position = wordIndex,
                _StartIndex = firstSymIndex,
                _Length = 1,
                Type = MatchTokenType.Symbol
              };
              result.Add(matchWordToken);
              firstSymIndex = i;
              wordIndex++;
              break;
          }
        }
      }
    }

    // A word that runs to the end of the text has no closing separator, so it is emitted here.
    var len2 = (symCount + 1 - firstSymIndex);
    if (isWord && len2 > 0)
    {
      var term = upperInvariant.Substring(firstSymIndex, len2);
      var s = string.IsInterned(term);
      if (s != null) term = s;
      result.Add(new MatchWordToken(term)
      {
        _Position = wordIndex,
        _StartIndex = firstSymIndex,
        _Length = len2
      });
    }

    return result;
  }
}
