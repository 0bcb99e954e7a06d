/*
 * Gives each term a long id drawn from a Sequence and records newly numbered pairs until GetNew
 * hands them out. Refresh pulls extra terms from the OnLoad handler, and Append merges given pairs
 * and raises the sequence count to the largest id. All writes to the map go through Add, Refresh
 * or Append.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    public sealed class TermDictionary<T> : ITermDictionary<T>
    {
        public event Func<long, Dictionary<T, long>> OnLoad;

        public TermDictionary(Dictionary<T, long> terms)
        {
            _terms = terms;
            _sequence = new Sequence(-1);
            // An empty map sets the count to 1. Otherwise it is one past the largest id, so stored
            // ids {1, 5} give SetCount(6).
            if (_terms.Count == 0)
            {
                _sequence.SetCount(1);
            }
            else
            {
                _sequence.SetCount(_terms.Max(o => o.Value) + 1);
            }
        }

        public bool ContainsKey(T key)
        {
            return _terms.ContainsKey(key);
        }

        /// <summary>
        /// A missing term reads as 0 instead of throwing.
        /// </summary>
        public long this[T word] => _terms.ContainsKey(word) ? _terms[word] : 0;

        public long Count => _terms.Count;

        public long Add(T value)
        {
            if (!_terms.ContainsKey(value))
            {
                // The id is drawn before the lock. If two threads add the same term, the second
                // finds it under the lock, returns the stored id and leaves its drawn number
                // unused.
                long valueNumber = _sequence.Increment();
                lock (_lock)
                {
                    if (_terms.ContainsKey(value))
                    {
                        return _terms[value];
                    }

                    _terms[value] = valueNumber;
                    _newTerms.Add(Tuple.Create(valueNumber, value));
                }
            }
            return _terms[value];
        }

        public List<Tuple<long, T>> GetNew()
        {
            lock (_lock)
            {
                // The list is swapped under the lock, so each new pair goes into exactly one
                // batch, and adds after the swap land in the next batch.
                List<Tuple<long, T>> newTerms = _newTerms;
                _newTerms = new List<Tuple<long, T>>(100);

                return newTerms;
            }
        }

        public long MaxId => _sequence.Count;

        public void Refresh()
        {
            if (OnLoad != null)
            {
                // The handler receives the current count. Terms it returns that are already
                // present keep their existing ids, and the sequence is not advanced here.
                var data = OnLoad(_sequence.Count);
                foreach (var item in data)
                {
                    var term = item.Key;
                    if (!_terms.ContainsKey(term))
                    {
                        lock (_lock)
                        {
                            _terms[term] = item.Value;
                        }
                    }
                }
            }
        }

        public void Append(IEnumerable<Tuple<T, long>> terms)
        {
            foreach (Tuple<T, long> item in terms)
            {
                var term = item.Item1;
                _terms[term] = item.Item2;
            }
            // The maximum is taken over all terms, not only the appended ones. The count is only
            // ever raised, and it is set to the largest id itself, whereas the constructor uses
            // the largest id plus one.
            var maxId = _terms.Max(x => x.Value);
            if (_sequence.Count < maxId)
            {
                _sequence.SetCount(maxId);
            }
        }

        private readonly Dictionary<T, long> _terms;

        private readonly object _lock = new object();

        private List<Tuple<long, T>> _newTerms = new List<Tuple<long, T>>();

        private readonly Sequence _sequence;

        /// <summary>
        /// Enumeration yields the ids, not the terms.
        /// </summary>
        public IEnumerator<long> GetEnumerator()
        {
            return _terms.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
