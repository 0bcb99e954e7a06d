/*
 * Corrects misspelled or run-together Cyrillic words against an IWordDictionary, caching learned
 * corrections in an in-memory map and appending them to a words.corr file in the application
 * directory, which the constructor reloads. Do is the main path: it passes through trivial or
 * Latin-containing input, pulls out digit runs, then either reuses a cached correction or builds
 * candidates from a split into dictionary words, a negative-prefix split and a nearest-word match,
 * keeping the lowest distance. Get and GetNearestWord score candidates with
 * CorrectorWord.Intersect, where lower means closer. _sync guards the map and _syncSave serializes
 * file appends.
 */
using Bralanor.Search.Core.Common.Entities.Correctors;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Bralanor.Search.Core.Impl;
internal sealed class CorrectorService
{
    private readonly IWordDictionary _wordDictionary;
    /// <summary>
    /// Maps a source word to its correction; no comparer is given, so lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, CorrectorWordDistance> _dictionary = new(1000000);
    /// <summary>
    /// Letter test for Do: input with no run of these Cyrillic or Latin letters is rejected.
    /// </summary>
    private readonly Regex _wordRegex = new(@"[а-яА-Яa-zA-Z]+");
    private readonly object _sync = new();
    private readonly string _fileName;
    /// <summary>
    /// Held only around file appends, so entries written by Add never interleave in the file.
    /// </summary>
    private readonly object _syncSave = new();
    /// <summary>
    /// Source of the prefixes tried by TryCorrectNegWords.
    /// </summary>
    private RuNegWordLists _ruNegWordLists = new();

    public CorrectorService(IWordDictionary wordDictionary)
    {
        _wordDictionary = wordDictionary;
        // _fileName must be set before Load reads it.
        _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "words.corr");
        Load();
    }

    /// <summary>
    /// Returns the cached correction for an exact key, or null, reading under _sync.
    /// </summary>
    public CorrectorWordDistance this[string word]
    {
        get
        {
            lock (_sync)
            {
                if (!_dictionary.ContainsKey(word))
                {
                    return null;
                }

                return _dictionary[word];
            }
        }
    }

    /// <summary>
    /// All-or-nothing: returns the cached correction's words only when every one is a dictionary
    /// key; a missing word or no cache entry gives an empty list.
    /// </summary>
    public List<string> GetExists(string lexis)
    {
        CorrectorWordDistance cd = this[lexis];
        List<string> result = new(2);
        if (cd != null)
        {
            string[] ws = cd.To.Split(' ');
            foreach (string w in ws)
            {
                if (_wordDictionary.ContainsKey(w))
                {
                    result.Add(w);
                }
                else
                {
                    result.Clear();
                    break;
                }
            }
        }
        return result;
    }

    public List<string> Do(string lexis)
    {
        if (string.IsNullOrEmpty(lexis))
        {
            return new List<string>();
        }
        if (!_wordRegex.IsMatch(lexis))
        {
            return new List<string>();
        }
        // Single characters come back unchanged without any lookup.
        if (lexis.Length == 1)
        {
            return new List<string> { lexis };
        }
        // Any Latin letter sends the input back as is, so the steps below only see input without
        // Latin letters.
        Regex pn = new(@"[a-zA-Z]+");
        if (pn.IsMatch(lexis))
        {
            return new List<string> { lexis };
        }
        List<string> result = new(2);
        List<string> numbers = new(2);
        // Matches is bound to the original string, so every digit run is collected even though the
        // first pass already strips all digits; e.g. "абв12где3" gives numbers ["12", "3"] and
        // lexis "абвгде". The digits go ahead of the words in every non-empty result.
        Regex pNumber = new Regex(@"[\d]+");
        foreach (Match m in pNumber.Matches(lexis))
        {
            numbers.Add(m.Value);
            lexis = pNumber.Replace(lexis, "");
        }
        // Cache hit: digits first, then the stored words; if any stored word is not a dictionary
        // key, the whole result, digits included, comes back empty.
        CorrectorWordDistance corrector = this[lexis];
        if (corrector != null)
        {
            result.AddRange(numbers);
            string[] ws = corrector.To.Split(' ');
            foreach (string w in ws)
            {
                if (_wordDictionary.ContainsKey(w))
                {
                    result.Add(w);
                    continue;
                }
                result.Clear();
                break;
            }
            return result;
        }

        List<CorrentorResult> found = new();
        // Nearest dictionary word by Intersect score; it only becomes a candidate below if its To
        // is itself a dictionary key.
        corrector = Get(lexis);

        CorrentorResult corrResult = new();
        // A split costs (words - 1) / length: a whole-word match scores 0, and a 10-letter input
        // split into two words scores 0.1.
        if (TryFindSubWords(lexis, corrResult.Words))
        {
            double distance = (double)(corrResult.Words.Count - 1) / lexis.Length;
            corrResult.Distance = distance;
            found.Add(corrResult);
        }

        // Adds at most one prefix-plus-remainder candidate.
        TryCorrectNegWords(lexis, found);
        string to = corrector?.To;
        if (!string.IsNullOrEmpty(to) && _wordDictionary.ContainsKey(to))
        {
            found.Add(new CorrentorResult { Distance = corrector.Distance, Words = new() { to } });
        }
        // OrderBy is stable, so on equal distance the split beats the prefix candidate, which
        // beats the nearest word.
        CorrentorResult f = found.OrderBy(x => x.Distance).ToList().FirstOrDefault();
        if (f != null)
        {
            corrector = new CorrectorWordDistance
            {
                To = string.Join(" ", f.Words),
                From = lexis,
                Distance = f.Distance,
            };
            // Only candidates under 0.34 are cached, saved and returned; otherwise result is still
            // empty and the digits are dropped too. A three-word split of 9 letters scores 2/9 ≈
            // 0.22 and is kept; five words from 10 letters scores 0.4 and is not.
            if (corrector.Distance < 0.34)
            {
                Add(corrector);
                result.Clear();
                result.AddRange(numbers);
                result.AddRange(f.Words);
            }
        }
        return result;
    }

    /// <summary>
    /// Wraps FindWords so a failed split leaves the list empty rather than half-filled.
    /// </summary>
    private bool TryFindSubWords(string lexis, List<string> result)
    {
        if (FindWords(lexis, result))
        {
            return true;
        }
        result.Clear();
        return false;
    }

    /// <summary>
    /// Splits lexis into dictionary words, longest prefix first, backtracking to shorter prefixes
    /// when the rest cannot be split; hyphens are removed first and an empty rest counts as
    /// success. With "ab", "abc" and "cd" in the dictionary, "abcd" first tries "abc", fails on
    /// "d", then returns ["ab", "cd"].
    /// </summary>
    private bool FindWords(string lexis, List<string> words)
    {
        if (string.IsNullOrEmpty(lexis))
        {
            return true;
        }
        lexis = lexis.Replace("-", "");
        for (int i = lexis.Length; i > 0; i--)
        {
            int j = lexis.Length - i;
            string word = lexis[..i];
            if (_wordDictionary.ContainsKey(word))
            {
                words.Add(word);
                if (j + i <= lexis.Length)
                {
                    // rest is the text after the matched prefix, j characters long.
                    string rest = lexis.Substring(i, j);
                    List<string> result = new();
                    if (FindWords(rest, result))
                    {
                        words.AddRange(result);
                        return true;
                    }
                    // Undo this prefix and try the next shorter one.
                    words.Remove(word);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only the first prefix that starts lexis with a longer remainder is considered, since every
    /// branch after that returns or breaks. It adds [prefix, remainder] at distance 0 when both are
    /// dictionary words, or [prefix, nearest word to remainder] at that word's distance; otherwise
    /// it returns false.
    /// </summary>
    private bool TryCorrectNegWords(string lexis, List<CorrentorResult> result)
    {
        foreach (var negWord in _ruNegWordLists.NegWords)
        {
            var len = lexis.Length - negWord.Length;
            if (lexis.StartsWith(negWord) && len > negWord.Length)
            {
                var subStr = lexis.Substring(negWord.Length, len);
                // A prefix that is not itself a dictionary word ends the search.
                if (!_wordDictionary.ContainsKey(negWord))
                {
                    break;
                }
                if (_wordDictionary.ContainsKey(subStr))
                {
                    CorrentorResult corrResult = new() { Distance = 0, Words = new() { negWord, subStr } };
                    result.Add(corrResult);
                    return true;
                }

                CorrectorWordDistance dResult = Get(subStr);
                if (dResult == null)
                {
                    break;
                }
                subStr = dResult.To;
                if (!_wordDictionary.ContainsKey(subStr))
                {
                    break;
                }
                CorrentorResult corrResult1 = new() { Distance = dResult.Distance, Words = new() { negWord, subStr } };
                result.Add(corrResult1);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a cached entry if present, otherwise the nearest candidate from keys bounded by ±30%
    /// of the word's length truncated to int: length 10 gives 7 to 13, length 5 gives 3 to 6. The
    /// lock covers only the cache read.
    /// </summary>
    public CorrectorWordDistance Get(string word)
    {
        lock (_sync)
        {
            if (_dictionary.ContainsKey(word))
            {
                return _dictionary[word];
            }
        }
        double wordLength = word.Length;
        double interval = wordLength * 0.3;
        int start = (int)(wordLength - interval);
        int end = (int)(wordLength + interval);
        List<string> correctorWords = _wordDictionary.GetKeys(start,end).ToList();
        return GetNearestWord(word, correctorWords);
    }

    /// <summary>
    /// Находит ближайшее слово
    /// </summary>
    /// <param name="word">Неверное слово</param>
    /// <returns>Ортогональное расстояние до слова</returns>
    public CorrectorWordDistance GetNearestWord(string word, List<string> correctorWords)
    {
        // No candidates gives null.
        if (!correctorWords.FastAny<string>())
        {
            return null;
        }
        // Seeds the best with the first candidate, then scans all: a lower Intersect score
        // replaces it, and on an equal score a candidate sharing the word's first and last letters
        // replaces it, so the last such tie wins.
        string resultWord = correctorWords.First();
        CorrectorWordDistance correctorResult = new()
        {
            From = word,
            Distance = CorrectorWord.Intersect(word, resultWord)
        };

        foreach (string correctWord in correctorWords)
        {
            double distance = CorrectorWord.Intersect(word, correctWord);
            if (distance < correctorResult.Distance)
            {
                resultWord = correctWord;
                correctorResult.Distance = distance;
                Console.WriteLine($"{resultWord} {correctorResult.Distance}");
            }
            if (distance == correctorResult.Distance && correctWord != null && correctWord[0] == word[0] && correctWord.Last() == word.Last())
            {
                resultWord = correctWord;
                Console.WriteLine($"{resultWord} {correctorResult.Distance}");
            }
        }
        correctorResult.To = resultWord;
        Console.WriteLine($"{word}={resultWord}");
        return correctorResult;
    }

    /// <summary>
    /// Keys by the upper-invariant From; a null entry or empty From is ignored. A new entry is
    /// appended to the file while _sync is held, so _syncSave is always taken inside _sync.
    /// </summary>
    public void Add(CorrectorWordDistance correctorWordDistance)
    {
        string from = correctorWordDistance?.From.ToUpperInvariant();
        if (string.IsNullOrEmpty(from))
        {
            return;
        }
        // The first check holds the lock only for the read; the second check inside the
        // lock stops two callers from adding the same key.
        if (!ContainsKeyLocked(from))
        {
            lock (_sync)
            {
                if (!_dictionary.ContainsKey(from))
                {
                    _dictionary.Add(from, correctorWordDistance);
                    Save(new List<CorrectorWordDistance> { correctorWordDistance });
                }
            }
        }
    }

    private bool ContainsKeyLocked(string key)
    {
        lock (_sync)
        {
            return _dictionary.ContainsKey(key);
        }
    }

    /// <summary>
    /// Runs from the constructor, without locking. Each line is split on spaces, commas, semicolons
    /// and colons; the last token becomes the key and From, the others joined by single spaces
    /// become To, and Distance stays 0. Lines with fewer than two tokens are skipped and later
    /// lines overwrite earlier ones; "а б в" gives key "в" with To "а б".
    /// </summary>
    private void Load()
    {

        if (!File.Exists(_fileName))
        {
            return;
        }
        string[] str = File.ReadAllLines(_fileName, Encoding.UTF8);
        foreach (string item in str)
        {
            if (!string.IsNullOrEmpty(item))
            {
                string[] parts = item.Split(new string[] { " ", ",", ";", ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                string from = string.Join(" ", parts.Take(parts.Length - 1));
                string to = parts.Last();
                _dictionary[to] = new CorrectorWordDistance { To = from, From = to };
            }
        }

    }

    /// <summary>
    /// Appends "To From" lines, the layout Load reads back, writing out the buffer whenever it
    /// reaches 150000 characters.
    /// </summary>
    private void Save(List<CorrectorWordDistance> result)
    {

        lock (_syncSave)
        {
            using (StreamWriter file = new(_fileName, true, Encoding.UTF8))
            {
                int bufferSize = 150000;
                StringBuilder buffer = new(bufferSize);

                foreach (var item in result)
                {
                    buffer.AppendLine($"{item.To} {item.From}");
                    if (buffer.Length >= bufferSize)
                    {
                        file.Write(buffer.ToString());
                        buffer.Clear();
                    }
                }
                if (buffer.Length > 0)
                {
                    file.Write(buffer.ToString());

                }
            }
        }
    }
}
