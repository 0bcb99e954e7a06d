/*
 * Maps external string ids to the internal long document ids behind them, and back again. Each
 * external id owns a container listing its internal ids, stored in _externalDocIds. _internalIds
 * points each internal id back to the container that claimed it, and Count mirrors how many
 * external ids exist. Init bulk-loads containers under _lock, while Add handles one external id at
 * a time with get-or-create locking. The two Find overloads resolve in either direction.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Dictionaries;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    /// <summary>
    /// Container for External ExtedrnalId and DocID
    /// This conteiner helps us to find Internal DocId by external Id
    /// </summary>
    internal sealed class IndexContainerExternalId
    {
        //ExternalId - IndexTermContainer
        private Dictionary<string, ExternalIdDocumentContainer> _externalDocIds;
        /// <summary>
        /// Maps an internal document id to its owning container. Through Add the first container to
        /// claim an id keeps it; through Init the last one wins.
        /// </summary>
        private IncrementalDictionary<ExternalIdDocumentContainer> _internalIds;
        /// <summary>
        /// Number of distinct external ids, refreshed under _lockCount after each Init or Add.
        /// </summary>
        public int Count;
        private readonly object _lock = new object();
        private readonly object _lockDocId = new object();
        private readonly object _lockCount = new object();
       public IndexContainerExternalId(int capacity = 10000)
        {
            _externalDocIds = new Dictionary<string, ExternalIdDocumentContainer>(capacity);
            _internalIds = new IncrementalDictionary<ExternalIdDocumentContainer>(capacity);
        }

        /// <summary>
        /// Returns the total size of the input document lists, counted before merging: two
        /// containers for id "a" holding [1, 2] and [2, 3] return 4, while "a" ends up holding [1,
        /// 2, 3].
        /// </summary>
        public long Init(List<ExternalIdDocumentContainer> documentContainers)
        {
            var documentCounter = 0;
            lock (_lock)
            {
                var count = documentContainers.Count;
                for (var c = 0; c < count; c++)
                {
                    var documntContainer = documentContainers[c];
                    var container = documntContainer;
                    var documentIds = documntContainer.Documents;
                    documentCounter += documentIds.Count;
                    // A repeated external id is merged into the container already stored, and its
                    // internal ids are then pointed at that stored container.
                    if (!_externalDocIds.ContainsKey(documntContainer.Id))
                    {
                        _externalDocIds.Add(documntContainer.Id, documntContainer);
                    }
                    else
                    {
                        container = _externalDocIds[documntContainer.Id];
                        container.Add(documentIds);
                    }
                    AddWithoutLock(documentIds, container);
                }
            }
            lock (_lockCount)
            {
                Count = _externalDocIds.Count;
            }
            return documentCounter;
        }

        public void Add(string id, IEnumerable<long> docIds)
        {
            ExternalIdDocumentContainer container;
            // This first check runs without the lock. A missing id is looked up again under _lock
            // before a container is created, so concurrent adds of one new id share one container.
            if (!_externalDocIds.ContainsKey(id))
            {
                //Parallel not use avoid parallel inserts of same id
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
            else
            {
                try
                {
                    container = _externalDocIds[id];
                }
                catch
                {
                    // If the unlocked read throws, the lookup is repeated under _lock and the
                    // container is created when it is still absent.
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

            //Add new values
            var documentIds = docIds.ToList();
            // docIds is materialized once, so the same values reach both the container and the
            // reverse map.
            container.Add(documentIds);
            // An internal id already mapped to some container keeps that mapping.
            Add(documentIds, container);

            lock (_lockCount)
            {
                Count = _externalDocIds.Count;
            }
        }

        /// <summary>
        /// The check is repeated under _lockDocId, so this path assigns each internal id at most
        /// once.
        /// </summary>
        private void Add(List<long> documentIds, ExternalIdDocumentContainer indexDocuments)
        {
           
            foreach (var documentId in documentIds)
            {
                if (!_internalIds.ContainsKey(documentId))
                {
                    lock (_lockDocId)
                    {
                        if (!_internalIds.ContainsKey(documentId))
                        {
                            _internalIds[documentId] = indexDocuments;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used only for initialization
        /// </summary>
        /// <param name="documentIds"></param>
        /// <param name="indexDocuments"></param>
        private void AddWithoutLock(IList<long> documentIds, ExternalIdDocumentContainer indexDocuments)
        {
            // Overwrites any existing mapping, unlike the locked Add.
            for (var c = 0; c < documentIds.Count; c++)
            {
                var documentId = documentIds[c];
                _internalIds[documentId] = indexDocuments;
            }
        }

        /// <summary>
        /// Collects the internal ids of every known external id and skips unknown ids. Duplicates
        /// are dropped, keeping each id at its first position, and an empty input gives an empty
        /// list.
        /// </summary>
        public List<long> Find(IList<string> ids)
        {
            var result = new List<long>(ids.Count * 2);//Not correct fot multi values
            foreach (var id in ids)
            {
                if (_externalDocIds.ContainsKey(id))
                {
                    var indexdocuments = _externalDocIds[id];
                    result.AddRange(indexdocuments.Documents);
                }
            }
            return result.Distinct().ToList();
        }

        public Dictionary<long, string> Find(IEnumerable<long> ids)
        {
            // An array input is used as it is; any other sequence is enumerated once into an
            // array.
            var idsCollection = ids as long[] ?? ids.ToArray();
            var result = new Dictionary<long, string>(idsCollection.Length);
            foreach (var id in idsCollection)
            {
                // Internal ids with no owner are left out of the result rather than mapped to
                // null.
                if (_internalIds.ContainsKey(id))
                {
                    var indexdocument = _internalIds[id];
                    result[id] = indexdocument.Id;
                }
            }
            return result;
        }

        public bool Contains(string id)
        {
            return _externalDocIds.ContainsKey(id);
        }

        public bool Contains(long id)
        {
            return _internalIds.ContainsKey(id);
        }
    }
}
