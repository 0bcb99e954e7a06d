/*
 * Holds one key and a list of values kept free of duplicates, checked with a linear Contains on
 * every insert. Both Add overloads change the list under a private lock, and the single-value form
 * reports whether the value was new. Documents exposes the live list itself, so readers see later
 * additions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal abstract class DocumentContainerBase<TKey, TValue>
    {
        protected List<TValue> _documents;
        public readonly TKey Id;
        public List<TValue> Documents => _documents;

        private readonly object _lock = new object();

        protected DocumentContainerBase(TKey id)
        {
            Id = id;
            _documents = new List<TValue>();
        }

        protected DocumentContainerBase(TKey id, TValue value)
        {
            Id = id;
            _documents = new List<TValue>(2)
            {
                value
            };
        }

        /// <summary>
        /// Values already present are skipped, including repeats within documentIds.
        /// </summary>
        public void Add(IEnumerable<TValue> documentIds)
        {
            lock (_lock)
            {
                foreach (var docId in documentIds)
                {
                    if (!_documents.Contains(docId))
                    {
                        _documents.Add(docId);
                    }
                }
            }
        }

        public bool Add(TValue docId)
        {
            lock (_lock)
            {
                if (_documents.Contains(docId))
                {
                    return false;
                }

                _documents.Add(docId);
                return true;
            }
        }
    }
}
