/*
 * Tokenises text for indexing with the same character scan as the highlighting selector, emitting
 * only uppercase letter-or-digit runs, with no punctuation tokens or interning. Each word goes
 * through AddWord, which splits any word that TermLengthLimit.IsLong flags into chunks of
 * TermLengthLimit.ChunkLength characters, each with its own position.
 */
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors;

public sealed class IndexWordSelector : IWordSelector
{
  public List<MatchWordToken> GetMatch(string text)
  {
    var upperInvariant = text.ToUpperInvariant();
    var capacity = 30;
    var count = text.Length;
    if (count > 50000) capacity = 100;

    var result = new List<MatchWordToken>(capacity);

    int firstSymIndex = 0;
    int symCount = 0;
    var isWord = false;
    var position = 0;

    for (int i = 0; i < count; i++)
    {
      var c = upperInvariant[i];
      if (char.IsLetterOrDigit(c))
      {
        if (isWord == false)
        {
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
          // AddWord returns how many tokens it added, so positions stay consecutive after a split
          // word.
          position += AddWord(result, upperInvariant, firstSymIndex, len, position);
          firstSymIndex = i;
        }
      }
    }

    var len2 = (symCount + 1 - firstSymIndex);
    if (isWord && len2 > 0)
    {
      // The returned count is not needed here because no word follows.
      AddWord(result, upperInvariant, firstSymIndex, len2, position);
    }

    return result;
  }

  private static int AddWord(List<MatchWordToken> result, string upperInvariant, int startIndex, int length, int position)
  {

    var takeLength = TermLengthLimit.IsLong(length) ? TermLengthLimit.ChunkLength : length;
    var additionalPosition = 0;
    // смещение внутри текущего границ слова или
    // следующий шаблон для обработки
    for (var offset = 0; offset < length; offset += takeLength)
    {
      var chunkLength = Math.Min(takeLength, length - offset);

      var term = upperInvariant.Substring(startIndex + offset, chunkLength);
      result.Add(new MatchWordToken(term, true)
      {
        _Position = position + additionalPosition,
        _StartIndex = startIndex + offset,
        _Length = chunkLength
      });
      additionalPosition++;
    }

    return additionalPosition;

  }
}
