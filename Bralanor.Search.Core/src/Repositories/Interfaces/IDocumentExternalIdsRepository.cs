/*
 * Declares a map from string ids to sets of long document ids, searchable in both directions, with
 * Save, Load and Clear.
 */
namespace Bralanor.Search.Core.Repositories.Interfaces
{
    interface IDocumentExternalIdsRepository
    {
        void Save();
        void Load();
        bool ContainsId(long id);
        void Add(string id, IEnumerable<long> docIds);
        void Add(string id, long[] docIds);
        long Count { get; }
        void Clear();

        List<long> Find(IList<string> ids);
        IDictionary<long, string> Find(IEnumerable<long> ids);
    }
}
