/*
 * Splits text into uppercase word tokens and also emits a comma, full stop or exclamation mark as
 * a Symbol token when it directly follows a word. Each token carries an ordinal position, a start
 * index and a length in the uppercased text. Symbol tokens advance the position too. For example,
 * "Hi, you!" gives HI (0, 0, 2), "," (1, 2, 1), YOU (2, 4, 3) and "!" (3, 7, 1). A punctuation
 * mark after a space or after another separator is not emitted.
 */
using Bralanor.Search.Core.Common.Interfaces;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Terms.Selectors;

public sealed class HighlightWordSelector : IWordSelector
{
    public List<MatchWordToken> GetMatch(string text)
    {
        string upperText = text.ToUpperInvariant();

        int capacity = 30; //Знаков не более 30
        // Capacity is only a starting size, and the list grows as needed.
        if (text.Length > 50_000) capacity = 100;  // Для больших текстов увеличиваем


        List<MatchWordToken> list = new(capacity);

        int textLength = text.Length;

        int wordStart = 0;    // позиция начала текущего слова
        int lastWordChar = 0; // последняя позиция символа слова
        bool inWord = false;  // флаг: находимся ли мы внутри слова

        int position = 0;
        int i = 0;
        MatchWordToken wordItem = null;
        while (i < textLength)
        {
            char c = upperText[i];

            if (char.IsLetterOrDigit(c))
            {
                if (!inWord)
                {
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
                if (inWord)
                {
                    inWord = false;
                    var length = lastWordChar + 1 - wordStart;
                    string item = upperText.Substring(wordStart, length); // извлекаем слово
                    // IsInterned returns the pooled instance when an equal string is already
                    // interned, which lets equal words share one reference. It does not add new
                    // strings to the pool.
                    string interned = string.IsInterned(item);
                    if (interned != null)
                        item = interned;

                    wordItem = new MatchWordToken(item, interneded: true)
                    {
                        _Position = position,
                        _StartIndex = wordStart,
                        _Length = length
                    };
                    list.Add(wordItem);

                    // Resetting wordStart to the separator index is what gives a following symbol
                    // token its start index.
                    wordStart = i;
                    position++;


                    switch (c)
                    {
                        case ',' or '.' or '!':
                            var val = new string(c, 1);
                            wordItem = new MatchWordToken(value: val, interneded: true)
                            {
                                _Position = position,
                                _StartIndex = wordStart,
                                _Length = 1,
                                Type = MatchTokenType.Symbol
                            };
                            list.Add(wordItem);

                            wordStart = i;
                            position++;
                            break;
                    }
                }
            }

            i++;
        }

        // A word that runs to the end of the text has no closing separator, so it is emitted here.
        // For that word, wordStart and lastWordChar still describe it.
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
