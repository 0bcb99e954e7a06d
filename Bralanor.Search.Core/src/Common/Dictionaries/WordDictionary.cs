/*
 * Keeps lexemes keyed by their upper-cased text and merges forms into the existing main lexeme
 * when a key repeats. Lexemes added as new are queued for Save, which appends them to a file.
 * Wildcard lookup goes through a StringDictionary that is filled from the keys on the first
 * FindWord call. SetEndLoad releases ContainsKey and makes Keys return real keys, and _wordVersion
 * rises with each new key.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    public sealed class WordDictionary : IWordDictionary, IWordDictionaryVersion
    {
        private int _wordVersion;
        /// <summary>
        /// The version is raised by Interlocked.Increment when a key is added, so a reader can
        /// compare two readings to see that keys were added.
        /// </summary>
        int IWordDictionaryVersion.WordVersion => Volatile.Read(ref _wordVersion);

        private readonly Dictionary<string, Lexis> _lexises;
        private readonly StringDictionary _stringDictionary;
        private bool _isLoadEnded;
        private bool _isDictInit;
        private readonly object _dictLock = new object();

        public WordDictionary(int capacity = 0)
        {
            _lexises = new Dictionary<string, Lexis>(capacity);
            _stringDictionary = new StringDictionary();

        }

        /// <summary>
        /// Словарь лексем + словоформ.
        /// Главная словоформа в качестве ключа и вторая, третья и тд в качестве значения.
        /// </summary>
        public Lexis this[string word] => _lexises[word.ToUpperInvariant()];

        public bool TryGetValue(string key, out Lexis value)
        {
            // The key is used as given, unlike the indexer and ContainsKey, which upper-case it,
            // so a lower-case key is not found here.
            return _lexises.TryGetValue(key, out value);
        }

        private ConcurrentBag<Lexis> _lexisesNew = new ConcurrentBag<Lexis>();
        private readonly object _sync = new object();

        /// <summary>
        /// Добавить лексему, используется при загрузке словаря с диска
        /// </summary>
        public void Add(Lexis l, bool isNew)
        {
            if (l == null || l.Text == null)
            {
                return;
            }

            var key = l.Text?.ToUpperInvariant();
            if (key != null)
            {
                lock (_sync)
                {
                    // The key is checked under the lock, so a key added twice in parallel is
                    // stored once and the second call merges its forms instead.
                    if (!_lexises.ContainsKey(key))
                    {
                        // The entry stores the main lexeme when l has one, so a form's text leads
                        // to its main lexeme.
                        var lexis = l.Main ?? l;
                        _lexises.Add(key, lexis);
                        Interlocked.Increment(ref _wordVersion);
                        // Only lexemes added with isNew set are queued for GetNew and Save.
                        // Add(Lexis) passes false.
                        if (isNew)
                        {
                            _lexisesNew.Add(lexis);
                        }
                    }
                    else
                    {
                        AddForms(key, l);
                    }
                }
            }
            else
            {
                AddForms(key, l);
            }
        }

        public IEnumerable<Lexis> GetNew()
        {
            lock (_sync)
            {
                // The bag is swapped under the same lock that Add holds, so each queued lexeme is
                // handed out in one batch only.
                var lst = _lexisesNew.ToList();
                _lexisesNew = new ConcurrentBag<Lexis>();
                return lst;
            }
        }

        public void SetEndLoad()
        {
            // Once this flag is set, ContainsKey stops waiting and Keys returns the real keys.
            // TrimExcess then releases spare map capacity.
            _isLoadEnded = true;
            lock (_sync)
            {
                _lexises.TrimExcess();
            }
        }

        public void AddRange(IEnumerable<Lexis> lexises)
        {
            if (lexises == null)
            {
                return;
            }

            // Above 100 items the adds run in parallel, and Add's lock keeps the map consistent.
            // For two lexemes with the same key, which one becomes the entry depends on timing.
            if (lexises.Count() > 100)
            {
                Parallel.ForEach(lexises, Add);

                return;
            }

            foreach (var item in lexises)
            {
                Add(item);
            }
        }

        public void AddRange(List<Lexis> lexises)
        {
            if (lexises == null)
            {
                return;
            }

            if (lexises.Count > 100)
            {
                Parallel.ForEach(lexises, Add);

                return;
            }

            foreach (var item in lexises)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Найти лексемы с учетом "*" и "?"
        /// </summary>
        public List<Lexis> FindWord(string value)
        {
            var list = new List<Lexis>();

            // The tree is filled in a task that is not awaited, so this search sees only the words
            // the tree holds at this moment.
            Task.Factory.StartNew(InitDict);

            // Попытаемся использовать древовидный словарь
            var dict = _stringDictionary.Find(value);

            foreach (StringContainer s in dict)
            {
                string st = s.ToString();
                // Each matched tree word is mapped back through the lexeme map. Distinct removes a
                // main lexeme reached through several of its keys.
                if (_lexises.ContainsKey(st))
                {
                    list.Add(_lexises[st]);
                }
            }
            return list.Distinct().ToList();
        }

        private void InitDict()
        {
            // Double-checked so that the tree is filled once. Keys are copied under _sync so that
            // Add can continue meanwhile, and keys added after the copy are never put into the
            // tree.
            if (!_isDictInit)
            {
                lock (_dictLock)
                {
                    if (!_isDictInit)
                    {
                        List<string> keys;
                        lock (_sync)
                        {
                            keys = _lexises.Keys.ToList();
                        }
                        foreach (string key in keys)
                        {
                            _stringDictionary.Add(key);
                        }
                        _isDictInit = true;
                    }
                }
            }
        }

        public bool ContainsKey(string key)
        {
            // Polls every 30 ms until SetEndLoad is called, and blocks indefinitely if it never
            // is.
            while (!_isLoadEnded)
            {
                Thread.Sleep(30);
            }
            return _lexises.ContainsKey(key.ToUpperInvariant());
        }

        /// <summary>
        /// Before loading ends this returns an empty list. After that it returns a snapshot copy of
        /// the keys.
        /// </summary>
        public IEnumerable<string> Keys => _isLoadEnded ? _lexises.Keys.ToList() : new List<string>();

        public IEnumerable<string> GetKeys(int startLen, int endLen)
        {
            return Keys.Where(x => x.Length >= startLen && x.Length <= endLen);
        }

        public void Add(Lexis l)
        {
            Add(l, false);
        }

        private void AddForms(string key, Lexis l)
        {
            // Called only after the key was found, so the indexer does not throw. The forms are
            // merged into the main lexeme, not into a form entry.
            Lexis lx = _lexises[key];

            Lexis main = lx?.Main ?? lx;

            if (main == null)
            {
                return;
            }

            main.AddForms(l.Forms);
        }

        public IEnumerator<Lexis> GetEnumerator()
        {
            return _lexises.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal static class WordDictionaryExt
    {
        /// <summary>
        /// The lock is static, so saves from every dictionary instance write one at a time.
        /// </summary>
        private static readonly object FileSync = new object();
        internal static void Save(this IWordDictionary dict, string fileName)
        {
            lock (FileSync)
            {
                // The file is opened for appending, and only lexemes drained by GetNew since the
                // last drain are written.
                using var fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                using StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);

                foreach (var lx in dict.GetNew().OrderBy(x => x.Text))
                {
                    // Only main lexemes are written, as the text followed by its non-empty forms
                    // separated by spaces. Drained lexemes that have a Main are dropped without
                    // being written.
                    if (lx.Main == null)
                    {
                        var arr = lx.Text + " " + string.Join(" ", lx.Forms.Where(x => !string.IsNullOrEmpty(x)));
                        sw.WriteLine(arr);
                    }
                }
            }
        }
    }
}
