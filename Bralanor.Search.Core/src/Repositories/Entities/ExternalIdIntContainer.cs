/*
 * Document container keyed by a string id that holds int values; its behavior comes from the base
 * class.
 */
namespace Bralanor.Search.Core.Repositories.Entities
{
    internal sealed class ExternalIdIntContainer: Searcher.IndexContainers.DocumentContainerBase<string, int>
    {
        public ExternalIdIntContainer(string id) : base(id)
        {
        }
    }
}
