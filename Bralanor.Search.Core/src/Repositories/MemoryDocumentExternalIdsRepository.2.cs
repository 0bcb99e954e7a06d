/*
 * Keeps external id to document id pairs only in an in-memory IndexContainerExternalId, behind the
 * same interface as the disk repository. Nothing is queued or persisted: GetNewIds returns an
 * empty array, and Save, Load and SaveOld do nothing, so all pairs are lost on Clear.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Core.Repositories
{
    internal sealed class MemoryDocumentExternalIdsRepository : IDocumentExternalIdsRepository
    {
        private IndexContainerExternalId _indexContainerExternalId;
        public MemoryDocumentExternalIdsRepository(int capacity = 100)
        {
            _indexContainerExternalId = new IndexContainerExternalId(capacity);
        }
        public Tuple<string, long>[] GetNewIds()
        {
            return Array.Empty<Tuple<string, long>>();
        }

        public void Clear()
        {
            // Rebuilds the container with 100, not the capacity given to the constructor.
            _indexContainerExternalId = new IndexContainerExternalId(100);
        }
        public List<long> Find(IList<string> ids)
        {
            return _indexContainerExternalId.Find(ids);
        }

        public IDictionary<long, string> Find(IEnumerable<long> ids)
        {
            return _indexContainerExternalId.Find(ids);
        }

        public IndexContainerExternalId LoadOld()
        {
            return _indexContainerExternalId;
        }
        public void Save()
        {
        }

        private void SaveNew(Tuple<string, long>[] tuples)
        {
        }

        public void Load()
        {
        }

        public bool ContainsId(long id)
        {
           return _indexContainerExternalId.Contains(id);
        }

        public void Add(string id, IEnumerable<long> docIds)
        {
            _indexContainerExternalId.Add(id, docIds);
        }

        public void Add(string id, long[] docIds)
        {
            _indexContainerExternalId.Add(id, docIds);
        }

        /// <summary>
        /// Comes from the container, unlike the disk repository, which counts Add calls.
        /// </summary>
        public long Count => _indexContainerExternalId.Count;

        public void SaveOld()
        {
            
        }
    }
}
