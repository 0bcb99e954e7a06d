/*
 * Holds an id and a list of values used as a set: both Add overloads skip values already present,
 * and each takes the instance lock around the whole check-and-append, so concurrent adds of one
 * value store it once. Contains scans the list, so each add costs time that grows with its length.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal abstract class DocumentContainerBase<TKey, TValue>
    {
        protected List<TValue> _documents;
        public readonly TKey Id;
        public List<TValue> Documents => this._documents;

        private readonly object _lock = new object();

        protected DocumentContainerBase(TKey id)
        {
            Id = id;
            this._documents = new List<TValue>();
        }

        protected DocumentContainerBase(TKey id, TValue value)
        {
            Id = id;
            this._documents = new List<TValue>(2) { value };
        }
        public void Add(IEnumerable<TValue> documentIds)
        {
            lock (_lock)
            {
                foreach (var value in documentIds)
                {
                    if (!this._documents.Contains(value))
                    {
                        this._documents.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when docId was appended; a value already present leaves the list
        /// unchanged.
        /// </summary>
        public bool Add(TValue docId)
        {
            lock (_lock)
            {
                if (this._documents.Contains(docId))
                {
                    return false;
                }

                this._documents.Add(docId);
                return true;
            }
        }
    }
}
