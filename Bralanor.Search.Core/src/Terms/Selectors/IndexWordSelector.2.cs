/*
 * Splits text into uppercase runs of letters and digits and returns them as tokens with a
 * consecutive word position, a start index and a length in the uppercased text. Every other
 * character acts as a separator and produces no token. Unlike the highlight selector, punctuation
 * never takes a position here. For example, "Hi, you!" gives HI at position 0, start 0, length 2,
 * and YOU at position 1, start 4, length 3.
 */
using Bralanor.Search.Core.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Terms.Selectors;

public sealed class IndexWordSelector : IWordSelector
{
    public List<MatchWordToken> GetMatch(string text)
    {
        string upperText = text.ToUpperInvariant();

        int capacity = 30; //Знаков не более 30
        if (text.Length > 50_000) capacity = 100;  // Для больших текстов увеличиваем

        List<MatchWordToken> list = new List<MatchWordToken>(capacity);

        int textLength = text.Length;


        int wordStart = 0;    // позиция начала текущего слова
        int lastWordChar = 0; // последняя позиция символа слова
        bool inWord = false;  // флаг: находимся ли мы внутри слова

        int position = 0;
        MatchWordToken wordItem = null;
        for (int i = 0; i < textLength; i++)
        {
            char c = upperText[i];

            // Проверяем, является ли символ буквой или цифрой
            if (char.IsLetterOrDigit(c))
            {
                if (!inWord)
                {
                    // Начало нового слова
                    wordStart = i;
                    lastWordChar = wordStart = i;
                    inWord = true;
                }
                else
                {
                    lastWordChar = i;
                }
            }
            else
            {
                // Текущий символ - разделитель
                if (inWord)
                {
                    // Конец текущего слова
                    inWord = false;

                    // lastWordChar is the index of the word's last letter or digit, so "+1" turns
                    // the inclusive span into a length. For example, a word at indices 4 to 6
                    // gives 6 + 1 - 4 = 3.
                    var length = lastWordChar + 1 - wordStart;
                    string item = upperText.Substring(wordStart, length); // извлекаем слово
                    string interned = string.IsInterned(item);
                    // Reuses an already interned equal string if one exists; otherwise the new
                    // substring is kept.
                    if (interned != null)
                        item = interned;          // вернули слово

                    wordItem = new MatchWordToken(item, interneded: true)
                    {
                        _Position = position,
                        _StartIndex = wordStart,
                        _Length = length
                    };
                    list.Add(wordItem);
                    wordStart = i;
                    position++;
                }
            }
        }

        // A final word not followed by a separator would otherwise be lost, so it is emitted after
        // the loop with the next position.
        var extraLength = lastWordChar + 1 - wordStart;
        if (inWord && extraLength > 0)
        {
            string item = upperText.Substring(wordStart, extraLength); // извлекаем слово
            string interned = string.IsInterned(item);
            if (interned != null)
                item = interned;          // вернули слово

            list.Add(new MatchWordToken(item)
            {
                _Position = position,
                _StartIndex = wordStart,
                _Length = extraLength
            });
        }

        return list;
    }
}
