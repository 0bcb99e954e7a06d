/*
 * Keeps a two-way mapping between external string ids and internal long document ids.
 * _externalDocIds maps each external id to a container of its document ids, and _internalIds maps
 * each document id back to that container, so Find works in both directions. Init bulk-loads
 * containers and overwrites existing reverse entries, while Add keeps the first container that
 * claimed a document id. _lock guards the string map, _lockDocId guards Add's inserts into the
 * reverse map, and Count is refreshed under _lockCount after each Init or Add.
 */
using Bralanor.Search.Core.Common.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal sealed class IndexContainerExternalId
    {
        private readonly object _lock = new object();

        private readonly object _lockDocId = new object();

        private readonly object _lockCount = new object();

        private Dictionary<string, ExternalIdDocumentContainer> _externalDocIds;

        /// <summary>
        /// Indexed by internal document id; the value is the external-id container that owns that
        /// document.
        /// </summary>
        private ChunkedArray<ExternalIdDocumentContainer> _internalIds;

        /// <summary>
        /// Number of distinct external ids, written after each Init or Add.
        /// </summary>
        public int Count;

        public IndexContainerExternalId(int capacity = 10000)
        {
            _externalDocIds = new Dictionary<string, ExternalIdDocumentContainer>(capacity);

            _internalIds = new ChunkedArray<ExternalIdDocumentContainer>();
        }

        /// <summary>
        /// A new external id adopts the passed container itself; a known one gets the batch's
        /// documents added to its existing container. The return value counts every document id in
        /// the batch, duplicates included, so two containers for "a" with 3 and 2 ids return 5.
        /// Reverse entries are written while _lock is held and replace earlier owners.
        /// </summary>
        public long Init(List<ExternalIdDocumentContainer> documentContainers)
        {
            int count = 0;
            lock (_lock)
            {
                for (int i1 = 0; i1 < documentContainers.Count; i1++)
                {
                    var documentContainer = documentContainers[i1];
                    var documentContainer1 = documentContainer;
                    var docs = documentContainer.Documents;
                    count += docs.Count;
                    if (!_externalDocIds.ContainsKey(documentContainer.Id))
                    {
                        _externalDocIds.Add(documentContainer.Id, documentContainer);
                    }
                    else
                    {
                        documentContainer1 = _externalDocIds[documentContainer.Id];
                        documentContainer1.Add(docs);
                    }
                    AddWithoutLock(docs, documentContainer1);
                }
            }

            lock (_lockCount)
            {
                Count = _externalDocIds.Count;
            }

            return count;
        }

        /// <summary>
        /// Finds or creates the container for id, adds the documents to it, then gives each
        /// document id to that container in the reverse map unless another container already owns
        /// it.
        /// </summary>
        public void Add(string id, IEnumerable<long> docIds)
        {
            ExternalIdDocumentContainer container;
            bool known;
            lock (_lock)
            {
                known = _externalDocIds.ContainsKey(id);
            }
            if (!known)
            {
                lock (_lock)
                {
                    // Checked again under the lock, since another thread may have created the
                    // container between the two lock sections.
                    if (!_externalDocIds.ContainsKey(id))
                    {
                        container = new ExternalIdDocumentContainer(id);
                        _externalDocIds.Add(id, container);
                    }
                    else
                    {
                        container = _externalDocIds[id];
                    }
                }
            }
            else
            {
                // If the read throws, the lookup is repeated under _lock and creates the
                // container if it is still missing.
                try
                {
                    lock (_lock)
                    {
                        container = _externalDocIds[id];
                    }
                }
                catch
                {
                    lock (_lock)
                    {
                        if (!_externalDocIds.ContainsKey(id))
                        {
                            container = new ExternalIdDocumentContainer(id);
                            _externalDocIds.Add(id, container);
                        }
                        else
                        {
                            container = _externalDocIds[id];
                        }
                    }
                }
            }

            // Materialised once so docIds is enumerated a single time for both steps.
            var list = docIds.ToList();
            container.Add(list);
            Add(list, container);

            lock (_lockCount)
            {
                Count = _externalDocIds.Count;
            }
        }

        /// <summary>
        /// The unlocked ContainsKey skips owned ids cheaply, and the second check under _lockDocId
        /// stops two threads from writing the same id; an existing owner is never replaced here.
        /// </summary>
        private void Add(List<long> documentIds, ExternalIdDocumentContainer indexDocuments)
        {
            foreach (var id in documentIds)
            {
                if (_internalIds.ContainsKey(id))
                    continue;

                lock (_lockDocId)
                {
                    if (!_internalIds.ContainsKey(id))
                    {
                        _internalIds[id] = indexDocuments;
                    }
                }
            }
        }

        /// <summary>
        /// Writes each id unconditionally, replacing any previous owner.
        /// </summary>
        private void AddWithoutLock(IList<long> documentIds, ExternalIdDocumentContainer indexDocuments)
        {
            for (int i1 = 0; i1 < documentIds.Count; i1++)
            {
                var id = documentIds[i1];
                _internalIds[id] = indexDocuments;
            }
        }

        /// <summary>
        /// Collects the documents of every known external id, skipping unknown ones, and removes
        /// duplicates with Distinct, keeping first-seen order. Only the dictionary lookup holds
        /// _lock; the container's documents are read outside it.
        /// </summary>
        public List<long> Find(IList<string> ids)
        {
            List<long> tmp = new List<long>(ids.Count * 2);
            foreach (var id in ids)
            {
                ExternalIdDocumentContainer value;
                bool found;
                lock (_lock)
                {
                    found = _externalDocIds.TryGetValue(id, out value);
                }
                if (found)
                {
                    tmp.AddRange(value.Documents);
                }
            }
            return tmp.Distinct().ToList();
        }

        /// <summary>
        /// Maps each internal id that has an owner to its external id; ids without one are left
        /// out, so the result can be smaller than the input. A long[] is used as is, any other
        /// sequence is copied once.
        /// </summary>
        public Dictionary<long, string> Find(IEnumerable<long> ids)
        {
            var idsArray = ids as long[] ?? ids.ToArray();
            Dictionary<long, string> tmp = new Dictionary<long, string>(idsArray.Length);
            foreach (var id in idsArray)
            {
                if (_internalIds.ContainsKey(id))
                {
                    var value = _internalIds[id];
                    tmp[id] = value.Id;
                }
            }
            return tmp;
        }

        public bool Contains(string id)
        {
            lock (_lock)
            {
                return _externalDocIds.ContainsKey(id);
            }
        }
        public bool Contains(long id)
        {
            return _internalIds.ContainsKey(id);
        }
    }
}
