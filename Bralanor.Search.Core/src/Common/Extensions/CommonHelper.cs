/*
 * Provides digit parsing, emptiness checks, batching and UTF-8 line loading, plus the loader that
 * fills a word dictionary from a lemma file. That loader reads lines in batches of 200, parses
 * each line in parallel with LoadLexis into a main lemma and its forms, and passes them to the
 * dictionary. Token strings are interned so repeated words share one instance, and SetEndLoad can
 * run once the last batch is in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Extensions;

public static class CommonHelper
{
    //Быстрый int64 парсинг для положительных чисел
    public static long FastParseUnsigInt64(this string val)
    {
        // Input must be non-empty and all digits: there is no sign or whitespace handling, so
        // "123" builds 1, 12, 123, while an empty string throws on val[0].
        int len = val.Length;
        long digit = (val[0] - '0');
        for (int i = 1; i < len; i++)
        {
            digit = (digit * 10) + (val[i] - '0');
        }

        return digit;
    }
    //Быстрый int32 парсинг
    public static int FastParseInt32(this string val)
    {
        // Same digit loop into an int, with the same non-empty, digits-only precondition.
        int len = val.Length;
        var digit = (val[0] - '0');
        for (int i = 1; i < len; i++)
        {
            digit = (digit * 10) + (val[i] - '0');
        }

        return digit;
    }
    
    public static bool FastAny<TValue>(this List<TValue> items)
    {
        // A null list counts as empty, because the null-conditional comparison yields false.
        return items?.Count > 0;
    }
    
    public static bool FastAny<TKey,TValue>(this IDictionary<TKey,TValue> items)
    {
        return items?.Count > 0;
    }
    
    public static bool FastAny<TValue>(this TValue[] items)
    {
        return items?.Length > 0;
    }

    public static bool FastAny<TValue>(this IList<TValue> items)
    {
        return items?.Count > 0;
    }

    /// <summary>
    /// Hands the items to the action in consecutive parts of at most size items.
    /// </summary>
    public static void Batch<TValue>(this List<TValue> items, int size, Action<List<TValue>> action)
    {
        // size must be positive; 5 items with size 2 go out as [0,1], [2,3], [4], each a new list
        // from GetRange.
        for (var i = 0; i < items.Count; i += size)
        {
            action(items.GetRange(i, Math.Min(size, items.Count - i)));
        }
    }
    
    public static IEnumerable<TValue> Load<TValue>(this string fileName, Func<string, TValue> map)
    {
        var result = new List<TValue>();
        // A missing file gives an empty result rather than an exception.
        if (!File.Exists(fileName))
        {
            return result;
        }

        result = new List<TValue>(20000000);
        using (var inputFile = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            using (var inputFileReader = new StreamReader(inputFile, Encoding.UTF8))
            {
                while (inputFileReader.ReadLine() is { } line)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Whitespace-only lines still reach map; null results from map are dropped.
                    var item = map(line);
                    if (item != null)
                    {
                        result.Add(item);
                    }
                }
            }
        }
        
        return result;
    }
    
    //выгрузить лемматизированные слова из словаря лемм
    public static IEnumerable<string> LoadLines(this string fileName)
    {
        var result = new List<string>();
        if (!File.Exists(fileName))
        {
            return result;
        }

        result = new List<string>(20000000);
        using (var inputFile = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            using (var inputFileReader = new StreamReader(inputFile, Encoding.UTF8))
            {
                while (inputFileReader.ReadLine() is { } line)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    result.Add(line);
                }
            }
        }
        return result;
    }
    
    //выгрузить лемматизированные слова из словаря лемм
    public static void LoadLines(this string fileName, Action<List<string>> action, int size = 200)
    {
        List<string> result = null;
        if (!File.Exists(fileName))
        {
            return;
        }

        // One list serves every batch and is cleared right after action returns, so action must
        // finish with it and keep no reference.
        result = new List<string>(size);
        using (var inputFile = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            using (var inputFileReader = new StreamReader(inputFile, Encoding.UTF8))
            {
                while (inputFileReader.ReadLine() is { } line)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    result.Add(line);
                    if (size <= result.Count)
                    {
                        action(result);
                        result.Clear();
                    }
                }
            }
        }
        //обработка прочитанных строк
        if (result.FastAny())
        {
            // Delivers the last partial batch: 450 lines with size 200 arrive as 200, 200 and 50.
            action(result);
        }
    }

    //добавить слова из файла лемматизированных слов в словарь лемм
    public static void Load(this IWordDictionary dictionary, string fileName, bool setLoad = true)
    {
        //выгрузка
        fileName.LoadLines(lines =>
            {
                //обработка слов
                Parallel.ForEach(lines, line =>
                {
                    //леммы слова из файла
                    var wordLexis = LoadLexis(line);
                    //дополнение словаря
                    dictionary.AddRange(wordLexis);
                });
            }, 200);
        // Parallel.ForEach finishes each batch before LoadLines clears it, with AddRange called
        // from several threads at once, so SetEndLoad runs only after every line has been added.
        if (setLoad)
        {
            dictionary.SetEndLoad();
        }
    }

    /// <summary>
    /// Matches runs of word characters together with some punctuation; spaces, brackets and other
    /// characters outside the class separate tokens.
    /// </summary>
    static readonly Regex RegexWords = new (@"[\w\d-\.&\']+");
    //Выгрузка лемм из строки с леммами
    public static List<Lexis> LoadLexis(this string morph, LexisType type = LexisType.Word)
    {
        if (string.IsNullOrWhiteSpace(morph))
        {
            return new List<Lexis>(0);
        }

        //с разделением по доп. символам  через пробел
        //Пример "антиципации\антиципация [мн. антиципации\ антиципация]"
        var modelRegex = RegexWords.Matches(morph.ToUpperInvariant());
        int count = modelRegex.Count;

        // A blank line or a line with no tokens yields an empty list.
        if (count == 0)
        {
            return new List<Lexis>(0);
        }
        //Основная лемма(форма), слово,морфология
        var main = new Lexis(AddIntern(modelRegex[0].Value), count) { Type=type, Main = null};
        var lexises = new List<Lexis>(count);
        for (int i = 1; i < count; i++)
        {
            var name = modelRegex[i].Value;
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            name = AddIntern(name);
            var lexis = new Lexis(name, 5) { Main = main, Type = type};
            lexises.Add(lexis);
            //добавление лемм
            main.AddForm(name, false);
        }
            
        //добаляем 
        lexises.Add(main);
        return lexises;
    }

    public static string AddIntern(this string value)
    {
        // Returns the pooled instance when the same text is already interned; otherwise adds value
        // to the pool and returns it as is.
        var val = string.IsInterned(value);
        if (val == null)
        {
            string.Intern(value);
        }
        else
        {
            value = val; 
        }
        return value;
    }
}
