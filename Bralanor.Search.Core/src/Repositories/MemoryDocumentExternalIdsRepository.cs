/*
 * Keeps external-id mappings in memory by delegating to one IndexContainerExternalId. The save and
 * load methods have empty bodies, and GetNewIds always returns an empty array, so this class
 * itself writes nothing to storage.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Searcher.IndexContainers;

namespace Bralanor.Search.Core.Repositories
{
  internal sealed class MemoryDocumentExternalIdsRepository : IDocumentExternalIdsRepository
  {
    private IndexContainerExternalId _indexContainerExternalId;

    public MemoryDocumentExternalIdsRepository(int capacity = 100)
    {
      this._indexContainerExternalId = new IndexContainerExternalId(capacity);
    }
    public System.Tuple<string, long>[] GetNewIds()
    {
      return new System.Tuple<string, long>[] {};
    }

    public void Clear() {
      // Replaces the container with a new one of capacity 100, not the capacity given to the
      // constructor.
      this._indexContainerExternalId = new IndexContainerExternalId(100);
    }

    public List<long> Find(IList<string> ids)
    {
      return this._indexContainerExternalId.Find(ids);
    }

    public IDictionary<long, string> Find(IEnumerable<long> ids)
    {
      return this._indexContainerExternalId.Find(ids);
    }

    /// <summary>
    /// Returns the container this repository currently delegates to; Clear swaps in a new one.
    /// </summary>
    public IndexContainerExternalId LoadOld()
    {
      return this._indexContainerExternalId;
    }

    public void Save()
    {
    }

    private void SaveNew(System.Tuple<string, long>[] tuples)
    {

    }

    public void Load()
    {
    }

    public bool ContainsId(long id)
    {
      return this._indexContainerExternalId.Contains(id);
    }

    public void Add(string id, IEnumerable<long> docIds)
    {
      this._indexContainerExternalId.Add(id, docIds);
    }
    public void Add(string id, long[] docIds)
    {
      this._indexContainerExternalId.Add(id, docIds);
    }

    public long Count => this._indexContainerExternalId.Count;

    public void SaveOld()
    {
    }
  }
}
