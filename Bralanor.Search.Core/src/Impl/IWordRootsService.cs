/*
 * Declares a string-keyed store of WordRootData with an indexer and a membership check.
 */
namespace Bralanor.Search.Core.Impl
{
    interface IWordRootsService
    {
        WordRootData this[string key] { get; set; }
        bool ContainsKey(string key);
    }
}
