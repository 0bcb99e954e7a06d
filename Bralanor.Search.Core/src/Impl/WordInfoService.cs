/*
 * Serves per-word grammatical info from a dictionary that is loaded lazily from every *.morp file
 * in the application's base directory. Each line has the form "WORD (info)". Lookups upper-case
 * the word. When a word is missing, a word that starts with a digit gets a synthetic number entry,
 * and anything else is passed to the prediction service. Save appends new entries to the first
 * .morp file found. The class also contains suffix-analysis routines (SaveEndToFile, Find,
 * TryFound, Prepair), which reverse words and group them by shared endings whose members have
 * compatible attributes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Helpers;


namespace Bralanor.Search.Core.Impl;

internal sealed class WordInfoService : IWordInfoService
{
    private readonly IWordPredictionService _predictionWordInfoService;
    private readonly ILocalLogger _localLogger;
    /// <summary>
    /// Matches any run of digits. Get uses it only after checking that the first character is a
    /// digit, so that check already guarantees a match.
    /// </summary>
    private readonly Regex _regexNumber = new Regex(@"(\d+)");
    private readonly IMorphology _morphology;
    /// <summary>
    /// _syncSave serializes appends to the file, _sync guards the lazy load and dictionary reads
    /// and writes, and _syncLoad guards batch inserts during loading.
    /// </summary>
    private readonly object _syncSave = new object();
    private readonly object _sync = new object();
    private readonly object _syncLoad = new object();
    private StringValueDictionary<List<string>> _container = new StringValueDictionary<List<string>>();

    public WordInfoService(IWordPredictionService predictionWordInfoService, ILocalLogger localLogger = null)
    {
        _predictionWordInfoService = predictionWordInfoService;
        _localLogger = localLogger;
    }


    private Dictionary<string, WordInfo> _dict;
    private string _fileName;

    /// <summary>
    /// Uses double-checked locking. The dictionary is built in a local variable and published only
    /// when complete, so other threads never see a partly loaded one. A file that fails to load is
    /// logged and skipped, and the other files still load. This getter also sets _fileName, which
    /// Save depends on.
    /// </summary>
    private Dictionary<string, WordInfo> Dict
    {
        get
        {
            if (_dict == null)
            {
                lock (_sync)
                {
                    if (_dict == null)
                    {
                        var dict = new Dictionary<string, WordInfo>(5000000);
                        var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        var files = Directory.GetFiles(currentDirectory, "*.morp");
                        // If no .morp file exists, words.morp in the base directory becomes the
                        // save target, even though nothing was loaded.
                        _fileName = files.FirstOrDefault() ?? Path.Combine(currentDirectory, "words.morp");
                        foreach (var file in files)
                        {
                            try
                            {
                                Load(file, dict);
                            }
                            catch (Exception ex)
                            {
                                _localLogger?.Error(ex.Message, ex);
                            }
                        }

                        _dict = dict;
                    }
                }
            }

            return _dict;
        }
    }


    /// <summary>
    /// Everything before the first "(" (trimmed of spaces) becomes the word, and the text between
    /// the parentheses becomes the info. Lines are gathered into batches of 1000. Each batch is
    /// chained with ContinueWith, so the batches fill the dictionary one after another in file
    /// order while reading continues. For example, 2500 lines produce two chained batches of 1000,
    /// and the last 500 are filled synchronously after the wait.
    /// </summary>
    private void Load(string fileName, Dictionary<string, WordInfo> dict)
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        Task taskLoadInfoFromDictionary = null;
        using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        string line;
        var list=new List<WordInfo>(1000);

        while ((line = sr.ReadLine()) != null)
        {
            if (string.IsNullOrEmpty(line))
            {
                continue;
            }

            var info = StringExtension.GetSubstring(line, "(", ")");
            var word = StringExtension.GetSubstring(line, 0, "(").Trim(' ');
            var wordInfo = new WordInfo
            {
                Word = word,
                Info = info,
            };
            list.Add(wordInfo);
            if (list.Count > 999)
            {
                var items = list.ToArray();
                list.Clear();
                var previous = taskLoadInfoFromDictionary;
                taskLoadInfoFromDictionary = previous == null
                    ? Task.Factory.StartNew(() => { Fill(dict, items); })
                    : previous.ContinueWith(_ => { Fill(dict, items); });
            }
        }

        // Waiting before the leftover batch keeps the insert order equal to file order, which
        // matters because the first entry for a word wins.
        taskLoadInfoFromDictionary?.Wait();
        if (list.Count > 0)
        {
            Fill(dict, list.ToArray());
        }
    }

    /// <summary>
    /// Reverses every known word into a StringDictionary and searches each top-level container at
    /// depth 2 for groups of (word, container text) pairs. It groups those pairs by container text
    /// and keeps one line per group. The line contains the un-reversed ending and the info of a
    /// representative word, chosen as the first word that the morphology recognises, either as
    /// written or with "ё" replaced by "е".
    /// </summary>
    private void SaveEndToFile(Dictionary<string, WordInfo> dict)
    {
        var allWords = dict.Select(x => x.Key).ToList();
        var strDict = new StringDictionary();
        foreach (var allWord in allWords)
        {
            var value = GetReverse(allWord);
            strDict.Add(value);
        }

        var list = new List<Tuple<string, string>>();
        {
            foreach (var sc in strDict)
            {
                var tempDepth = 2;
                Find(sc, tempDepth, list);
            }
        }
        var allFind = list.GroupBy(x => x.Item2).ToList();
        var resultWords = new List<string>();
        foreach (var matchGroup in allFind)
        {
            var sb = new StringBuilder(10000);
            var tuple = matchGroup.FirstOrDefault();
            var r = tuple.Item1;
            var lexis = _morphology.Get(r);
            if (!lexis.FastAny())
            {
                foreach (var tupleItem in matchGroup)
                {
                    r = tupleItem.Item1;
                    lexis = _morphology.Get(r);
                    if (lexis.FastAny())
                    {
                        break;
                    }

                    lexis = _morphology.Get(r.Replace("ё", "е"));
                    if (lexis.FastAny())
                    {
                        break;
                    }
                }
            }

            var wordInfo = Get(r);
            var stringForDelete = GetReverse(tuple.Item2);
            // Removes the ending from the representative word. For example, a word "ДОМАМИ" with
            // ending "АМИ" leaves "ДОМ". Replace removes every occurrence, not only the final one.
            var suffix = r.Replace(stringForDelete, "");
            var wordsStrings = new List<string>();
            if (!string.IsNullOrEmpty(suffix))
            {
                var forms = lexis.SelectMany(x => x.Forms).Distinct().ToList();
                foreach (var lexisForm in forms)
                {
                    var lexisFormForSearch = lexisForm.ToUpperInvariant();
                    if (lexisFormForSearch == r)
                    {
                        continue;
                    }

                    if (lexisFormForSearch.Contains(suffix))
                    {
                        var newLexisForm = lexisFormForSearch.Replace(suffix, "");
                        if (!string.IsNullOrEmpty(newLexisForm))
                        {
                            wordsStrings.Add(newLexisForm);
                        }
                    }

                }
            }
            
            // Info is trimmed of spaces and colons and upper-cased, and the line takes the same
            // "ending (INFO)" shape that Load parses.
            sb.Append(
                $"{GetReverse(tuple.Item2)} ({wordInfo.Info.Trim(' ').Trim(':').ToUpperInvariant()})");
            resultWords.Add(sb.ToString());
        }

        File.WriteAllLines(@"d:\endofwordAll2.txt", resultWords, Encoding.UTF8);
        
    }

    /// <summary>
    /// Runs TryFound on each container that stringContainer returns for the given depth and
    /// collects all resulting pairs into the caller's list. A null container adds nothing.
    /// </summary>
    private void Find(StringContainer stringContainer, int index, List<Tuple<string, string>> tuple)
    {
        if (stringContainer == null)
        {
            return;
        }

        var containers = stringContainer.Get(index);
        {
            var children = containers.ToList();
            foreach (var l in children)
            {
                var result = TryFound(l, index);
                if (result.FastAny())
                {
                    tuple.AddRange(result);
                }
            }
        }
    }

    /// <summary>
    /// Fetches all descendants of the container. With fewer than 15000 of them, it un-reverses each
    /// one, looks up its info, and groups it with every existing group whose key accepts all of its
    /// attribute types. If the largest group covers at least 70% of the count, it returns that
    /// group's words paired with the container text. Otherwise, or with 15000 or more descendants,
    /// it searches one level deeper. For example, a count of 100 with a largest group of 75 is
    /// accepted (100 − 75 = 25 ≤ 30), while 60 goes deeper.
    /// </summary>
    private List<Tuple<string, string>> TryFound(StringContainer item, int depth)
    {
        var childs = item.GetChildren(true);
        var list = new List<Tuple<string, string>>();
        var countWords = 0;
        var count = childs.Count();
        if (count < 15000)
        {
            var dict = new Dictionary<WordInfo, List<string>>();
            foreach (var cld in childs)
            {
                var added = false;
                var currentCldValue = GetReverse(cld.ToString());
                var wordAttribute = Get(currentCldValue);
                if (!dict.FastAny())
                {
                    dict.Add(wordAttribute, new List<string> { currentCldValue });
                    added = true;
                }
                else
                {
                    foreach (var d in dict)
                    {
                        // The loop does not stop at the first match, so one word can join several
                        // groups.
                        if (d.Key.IsAll(wordAttribute.Attributes.SelectMany(x => x.Types)))
                        {
                            d.Value.Add(currentCldValue);
                            added = true;
                        }
                    }

                    if (!added)
                    {
                        dict.Add(wordAttribute, new List<string> { currentCldValue });
                    }

                    countWords++;
                }
            }

            if (dict.Count > 0)
            {
                var maxValue = dict.OrderByDescending(x => x.Value.Count).FirstOrDefault();
                if (100.00 - ((double)maxValue.Value.Count / (double)count * 100.00) > 30)
                {
                    list.Clear();
                    Find(item, depth + 1, list);
                }
                else
                {
                    foreach (var value in maxValue.Value)
                    {
                        list.Add(Tuple.Create(value, item.ToString()));
                    }
                }
            }
        }
        else
        {
            Find(item, depth + 1, list);
        }

        return list;
    }

    
    
    /// <summary>
    /// Reverses each word and keys it by its first index characters. If an entry matching the
    /// pattern "prefix*" already holds words, a word with compatible attributes is appended to it.
    /// An incompatible word empties that entry and sends its words, plus the new one, through
    /// another call with index + 1, which splits them on a longer prefix. Both branches break, so
    /// each call tries only one prefix length per word. A word no longer than index is skipped. For
    /// example, with index 2 the word "КОТ" gives the key "ТОК" and the prefix "ТО".
    /// </summary>
    public void Prepair(StringValueDictionary<List<string>> container, List<string> enumerable, int index)
    {
        foreach (var item in enumerable)
        {
            var buffer2 = new StringBuilder();
            var key = GetReverse(item);
            for (var i = index; i < key.Length; i++)
            {
                var value = key.Substring(0, i);
                buffer2.Clear();
                var find = container.Find(value + "*");
                var currentItem = find.Where((x => x.Value.FastAny()))?.FirstOrDefault();
                if (currentItem != null)
                {
                    var currentItemValue = GetReverse(currentItem.Value.FirstOrDefault());
                    var currentItemValuStr = currentItem.ToString();
                    var itemWord = Get(currentItem.Value.FirstOrDefault());
                    var calcItem = Get(item);
                    if (calcItem.IsAll(itemWord.Attributes.SelectMany(x => x.Types)))
                    {
                        currentItem.Value.Add(item);
                    }
                    else
                    {
                        var list = currentItem.Value.ToList();
                        list.Add(item);
                        currentItem.Value.Clear();
                        Prepair(container, list, i + 1);
                    }
                    break;
                }

                container.Add(value, new List<string> { item });
                break;
            }
        }
    }

    /// <summary>
    /// Reverses by UTF-16 char, so "ABC" becomes "CBA".
    /// </summary>
    private static string GetReverse(string key)
    {
        var sb = key.Reverse();
        return string.Join("", sb);
    }

    /// <summary>
    /// Info is parsed in parallel outside the lock. Batches fill the same Dictionary one after
    /// another, and adding happens under _syncLoad. The first entry for a word wins, and later
    /// duplicates are dropped.
    /// </summary>
    private void Fill(Dictionary<string, WordInfo> dict, WordInfo[] array)
    {
        // Each WordInfo in the array belongs only to this batch, so parsing them concurrently
        // touches separate objects.
        Parallel.ForEach(array, b => { b.Load(b.Info); });
        lock (_syncLoad)
        {
            foreach (var wi in array)
            {
                var key = wi.Word;
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, wi);
                }
            }
        }
    }

    public void Add(WordInfo wi)
    {
        AddLocal(wi);
    }

    /// <summary>
    /// Accessing Dict inside lock(_sync) re-enters the same lock in the getter. Monitor is
    /// reentrant, so this does not deadlock. Info is parsed only for new words, and an existing
    /// word keeps its first entry. The key is stored as given, while Get upper-cases its lookups,
    /// so only upper-case keys are found by Get.
    /// </summary>
    private void AddLocal(WordInfo wi)
    {
        lock (_sync)
        {
            if (!Dict.ContainsKey(wi.Word))
            {
                wi.Load(wi.Info);
                Dict.Add(wi.Word, wi);
            }
        }
    }

    /// <summary>
    /// Returns the dictionary's live values view and triggers the lazy load on the first call.
    /// </summary>
    public IEnumerable<WordInfo> Get()
    {
        return Dict.Values;
    }

    /// <summary>
    /// Returns null for null or empty input. A cached hit returns the stored instance. For example,
    /// "42" misses the cache, starts with a digit, and gets a fresh WordInfo with a Number
    /// attribute and info "число". That result is not cached, so each call builds a new one. Any
    /// other miss is delegated to the prediction service with the original casing.
    /// </summary>
    public WordInfo Get(string word)
    {
        if (string.IsNullOrEmpty(word))
        {
            return null;
        }

        var upper = word.ToUpperInvariant();
        var dict = Dict;
        lock (_sync)
        {
            if (dict.TryGetValue(upper, out var found))
            {
                return found;
            }
        }

        if (char.IsDigit(upper[0]))
        {
            if (_regexNumber.Match(upper).Success)
            {
                var number = new WordAttribute();
                number.Types.Add(WordAttributeType.Number);
                number.Values.Add("число");
                var result = new WordInfo
                {
                    Word = word,
                    Info = "число",
                    Attributes = new List<WordAttribute>
                    {
                        number
                    }
                };
                return result;
            }
        }

        return _predictionWordInfoService.Get(word);
    }

    /// <summary>
    /// The word must not be null, because it is upper-cased before the lookup and no lock is taken.
    /// </summary>
    public bool ContainsKey(string word)
    {
        return Dict.ContainsKey(word.ToUpperInvariant());
    }


    /// <summary>
    /// Only writes the items to disk and does not add them to the in-memory dictionary. Call Add
    /// for that.
    /// </summary>
    public void Save(List<WordInfo> items)
    {
        if (!items.Any())
        {
            return;
        }

        lock (_syncSave)
        {
            // Forces the lazy load so that _fileName is set before writing.
            _ = Dict;
            Save(_fileName, items);
        }
    }


    /// <summary>
    /// Appends "Word (Info)" lines in the format Load reads back. Output is buffered and written in
    /// chunks of about 150,000 characters to limit the number of writes.
    /// </summary>
    private static void Save(string fileName, List<WordInfo> result)
    {
        using var sw = new StreamWriter(fileName, true, Encoding.UTF8);
        var stackSize = 150 * 1000;
        var sb = new StringBuilder(stackSize);
        foreach (var wi in result)
        {
            sb.AppendLine($"{wi.Word} ({wi.Info})");
            if (sb.Length >= stackSize)
            {
                sw.Write(sb.ToString());
                sb.Clear();
            }
        }

        if (sb.Length > 0)
        {
            sw.Write(sb.ToString());
        }
    }
}
