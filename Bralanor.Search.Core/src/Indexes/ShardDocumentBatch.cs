/*
 * Queues index documents under one key so that producers can add while a consumer takes them in
 * batches, all under one lock. Each Get hands back everything queued and leaves the batch empty,
 * so a document is returned by at most one Get.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Indexes
{
    internal sealed class ShardDocumentBatch
    {
        private readonly int _size;
        public ShardDocumentBatch(string key, int size = 100) { Key = key; _size = size; _items = new List<IndexDocument>(_size); }
        public string Key { get; set; }
        private List<IndexDocument> _items;
        private readonly object _sync = new object();
        public List<IndexDocument> Get(int count = 3)
        {
            List<IndexDocument> items;

            // Waits up to count rounds of 30 ms (90 ms by default), stopping once 500 documents
            // are queued.
            for (int i = 0; (_items.Count < 500) && i < count; i++)
                Thread.Sleep(30);
            lock (_sync)
            {
                // The caller gets the list itself and a fresh list takes its place, so later adds
                // never reach the returned batch.
                items = _items;
                if (_items.Count > 0)
                    _items = new List<IndexDocument>(_size);
                else
                    items = new List<IndexDocument>(0);
            }
            return items;
        }
        public List<IndexDocument> Get()
        {
            List<IndexDocument> items = new List<IndexDocument>(0);
            // Returns early without the lock when the batch is empty.
            if (_items.Count == 0)
                return items;

            lock (_sync)
            {
                if (_items.Count > 0)
                {
                    items = _items.ToList();
                    // Above 5000 items the list is replaced, so its large backing array is not
                    // kept.
                    if (_items.Count > 5000)
                        _items = new List<IndexDocument>(_size);
                    else
                        _items.Clear();
                }
            }

            return items;
        }
        public void Add(IndexDocument item)
        {
            lock (_sync)
            {
                _items.Add(item);
            }
        }

        public void AddRange(IndexDocument[] items)
        {
            lock (_sync)
            {
                _items.AddRange(items);
            }
        }

        public void AddRange(List<IndexDocument> items)
        {
            lock (_sync)
            {
                _items.AddRange(items);
            }
        }

    }
}
