/*
 * Keeps word entries keyed by upper-cased text. When a key repeats, its forms are merged into the
 * existing main entry. Entries added as new are queued so that GetNew can hand them out once and
 * the Save extension can append them to a file. Substring search goes through a separate
 * StringDictionary, which FindWord fills lazily from a snapshot of the keys on a background task.
 * ContainsKey waits and Keys stays empty until SetEndLoad marks loading finished, while writes to
 * the main dictionary and swaps of the new-entry bag happen under _sync.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Common.Dictionaries;

/// <summary>Формы слов</summary>
public sealed class WordDictionary : IWordDictionary
{
    /// <summary>Стандартный поиск</summary>
    private readonly Dictionary<string, Lexis> _lexises;
    /// <summary>Новые</summary>
    private ConcurrentBag<Lexis> _lexisesNew = new();

    /// <summary>Для строки</summary>
    private readonly StringDictionary _stringDictionary;

    /// <summary>Ждать окончания загрузки</summary>
    private bool _isLoadEnded;

    /// <summary>Все ли добавлены в dict</summary>
    private bool _isDictInit;

    private readonly object _dictLock = new();
    private readonly object _sync = new();

    /// <summary>Словарь слов</summary>
    public WordDictionary(int capacity = 1300000)
    {
        _lexises = new(capacity);

        _stringDictionary = new();
    }

    /// <summary>Получить элемент</summary>
    public Lexis this[string word] => _lexises[word.ToUpperInvariant()];

    /// <summary>Добавить слово</summary>
    public void Add(Lexis l, bool isNew)
    {
        if (l == null || l.Text == null) return;

        var key = l?.Text?.ToUpperInvariant();

        // The check runs under the lock, so no other thread adds the key between it and Add.
        // Without it, Dictionary.Add would throw on the duplicate.
        lock (_sync)
        {
            if (!_lexises.ContainsKey(key))
            {
                // The main entry is stored when l has one, so a lookup by a form's text returns
                // its main entry.
                var lexis = l.Main ?? l;

                _lexises.Add(key, lexis);

                if (isNew) _lexisesNew.Add(lexis);
            }
            else AddForms(key, l);
        }
    }

    /// <summary>Получить новые</summary>
    public IEnumerable<Lexis> GetNew()
    {
        lock (_sync)
        {
            // Copying and replacing the bag under the same lock as Add means each new entry is
            // returned by at most one GetNew call.
            var l = _lexisesNew.ToList();

            _lexisesNew = new();

            return l;
        }
    }

    /// <summary>Установить флаг окончания загрузки</summary>
    public void SetEndLoad() => _isLoadEnded = true;

    /// <summary>Добавить список слов</summary>
    public void AddRange(IEnumerable<Lexis> lexises)
    {
        if (lexises == null) return;

        // More than 100 items are added in parallel, with Add's lock serialising the dictionary
        // writes.
        if (lexises.Count() > 100)
        {
            Parallel.ForEach(lexises, Add);
        }
        else
        {
            foreach (var item in lexises) Add(item);
        }
    }

    /// <summary>Добавить список слов</summary>
    public void AddRange(List<Lexis> lexises)
    {
        if (lexises == null) return;

        if (lexises.Count > 100)
        {
            Parallel.ForEach(lexises, Add);
        }
        else
        {
            foreach (var item in lexises) Add(item);
        }
    }

    /// <summary>Поиск по части слова</summary>
    public List<Lexis> FindWord(string value)
    {
        var res = new List<Lexis>();

        // Ленивая инициализация подвешенного дерева
        Task.Factory.StartNew(InitDict);

        var words = _stringDictionary.Find(value);

        foreach (var word in words)
        {
            // Found words are looked up as keys, so only texts present in _lexises are returned;
            // Distinct drops repeats.
            var key = word.ToString();

            if (_lexises.ContainsKey(key)) res.Add(_lexises[key]);
        }

        return res.Distinct().ToList();
    }

    private void InitDict()
    {
        if (!_isDictInit)
        {
            lock (_dictLock)
            {
                // The second check inside _dictLock lets only the first of several concurrent
                // calls fill the tree.
                if (!_isDictInit)
                {
                    List<string> keys;

                    // Keys are copied under _sync so that Add can keep running while the tree is
                    // being filled.
                    lock (_sync) keys = _lexises.Keys.ToList();

                    foreach (var item in keys) _stringDictionary.Add(item);

                    _isDictInit = true;
                }
            }
        }
    }

    /// <summary>Содержит такой ключ</summary>
    public bool ContainsKey(string key)
    {
        while (!_isLoadEnded) Thread.Sleep(30);

        return _lexises.ContainsKey(key.ToUpperInvariant());
    }

    /// <summary>Получить данные</summary>
    public IEnumerable<string> Keys => _isLoadEnded ? _lexises.Keys.ToList() : new();

    /// <summary>Получить ключи</summary>
    public IEnumerable<string> GetKeys(int startLen, int endLen)
        => Keys.Where(x => x.Length >= startLen && x.Length <= endLen);

    /// <summary>Добавить слово</summary>
    public void Add(Lexis l) => Add(l, false);

    private void AddForms(string key, Lexis l)
    {
        var lexis = _lexises[key];

        // Forms go to the main entry of the stored lexis, or to the lexis itself if it has none.
        var main = lexis?.Main ?? lexis;

        main?.AddForms(l.Forms);
    }

    public IEnumerator<Lexis> GetEnumerator() => _lexises.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Расширения для WordDictionary без изменения интерфейса</summary>
internal static class WordDictionaryExt
{
    private static readonly object FileSync = new();

    /// <summary>Сохранение</summary>
    internal static void Save(this IWordDictionary dict, string fileName)
    {
        lock (FileSync)
        {
            using var fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
            using var sw = new StreamWriter(fs, Encoding.UTF8);

            // GetNew empties the new-entry queue, so each entry is appended at most once; entries
            // are written sorted by Text.
            foreach (var item in dict.GetNew().OrderBy(x => x.Text))
            {
                // Only main entries are written, one line each: the text followed by its non-empty
                // forms, all space-separated.
                if (item.Main == null)
                {
                    var str = $"{item.Text} {string.Join(" ", item.Forms.Where(x => !string.IsNullOrEmpty(x)))}";

                    sw.WriteLine(str);
                }
            }
        }
    }
}
