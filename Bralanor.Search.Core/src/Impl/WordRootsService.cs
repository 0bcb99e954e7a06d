/*
 * Keeps a dictionary from each word to its forms and roots, loaded when the service is built from
 * a file in the application's base directory (words.root by default). The file has one line per
 * word in the form "word form form(root root)". Save appends entries in the same format.
 * ConvertedSave writes an inverted index of root to words, and the service enumerates all loaded
 * entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;
using System.IO;

namespace Bralanor.Search.Core.Impl;

/// <summary>
/// Forms and Roots are created empty by the constructor, so they are non-null unless replaced.
/// </summary>
public class WordRootData
{
    public string Word;
    public string WordUrl;
    public List<string> Forms { get; set; }

    public List<string> Roots { get; set; }

    public bool IsRoot;

    public WordRootData()
    {
        Forms = new List<string>(16);
        Roots = new List<string>();
    }
}

internal sealed class WordRootsService : IWordRootsService, IEnumerable<WordRootData>
{
    private readonly string _fileName;

    public WordRootsService() : this("words.root")
    {

    }

    readonly Dictionary<string, WordRootData> _dictionary = new Dictionary<string, WordRootData>(1000000);

    /// <summary>
    /// Loads immediately. A missing file leaves the dictionary empty without an error.
    /// </summary>
    public WordRootsService(string filename)
    {
        _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);
        Load();
    }

    private void Load()
    {
        if (!File.Exists(_fileName))
        {
            return;
        }

        // Each line must contain "(". The text before it is split on commas, spaces, parentheses
        // and colons: the first piece is the word and the remaining non-empty pieces are forms.
        // The rest of the line, with ")" removed, is split into roots. For example, "кот коты
        // котом(кот)" gives the word "кот", the forms "коты" and "котом", and the root "кот".
        var items = CommonHelper.Load(_fileName, line =>
        {
            var year = line.IndexOf("(");
            var parts1 = line.Substring(0,year).Replace(")", "").Split(new[] { ',', ' ', '(', ':' });
            var parts2 = line.Substring(year, line.Length - year).Replace(")", "").Split(new[] { ',', ' ', '(', ':' }, StringSplitOptions.RemoveEmptyEntries);
            var word = parts1[0];
            var item = new WordRootData
            {
                Word = word,
            };
            item.Forms.AddRange(parts1.Skip(1).Where(w => !string.IsNullOrEmpty(w)).ToList());
            item.Roots.AddRange(parts2);
            

            return item;
        });
        foreach (var item in items)
        {
            // A word that appears twice keeps its last line, because the indexer overwrites.
            _dictionary[item.Word] = item;
        }
    }

    public void Save(List<WordRootData> items)
    {
        using var sw = new StreamWriter(_fileName, true, Encoding.UTF8);
        var stackSize = 150 * 1000;
        var sb = new StringBuilder(stackSize);
        foreach (var wi in items)
        {
            // No space is written before "(", which matches what Load parses back.
            sb.AppendLine($"{wi.Word} {string.Join(" ",wi.Forms)}({string.Join(" ",wi.Roots)})");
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

    /// <summary>
    /// Inverts the data so that each root lists every word naming it, in dictionary order. Words
    /// without roots are skipped. Lines are appended as "root word word…".
    /// </summary>
    public void ConvertedSave(string fileName)
    {
        var result = new Dictionary<string, List<string>>();
        foreach (var item in _dictionary)
        {
            if (item.Value.Roots?.Count > 0)
            {
                foreach (var root in item.Value.Roots)
                {
                    if (result.ContainsKey(root))
                    {
                        result[root].Add(item.Key);
                    }else
                    {
                        result[root] = new List<string> { item.Key };
                    }
                }
            }
        }

        using var sw = new StreamWriter(fileName, true, Encoding.UTF8);
        var stackSize = 150 * 1000;
        var sb = new StringBuilder(stackSize);
        foreach (var item in result)
        {
            sb.AppendLine($"{item.Key} {string.Join(" ",item.Value)}");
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

    public bool ContainsKey(string key)
    {
        return _dictionary.ContainsKey(key);
    }

    public WordRootData this[string key]
    {
        // Throws KeyNotFoundException for a missing key, so check ContainsKey first.
        get => _dictionary[key];
        set => _dictionary[key] = value;
    }

    public IEnumerator<WordRootData> GetEnumerator()
    {
        return _dictionary.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _dictionary.Values.GetEnumerator();
    }
}
