/*
 * Holds the int report ids recorded for one string external id in a filter file.
 */
using Bralanor.Search.Core.Searcher.IndexContainers;

namespace Bralanor.Search.Core.Repositories.Entities
{
    internal sealed class ExternalIdIntContainer : DocumentContainerBase<string, int>
    {
        public ExternalIdIntContainer(string id) : base(id)
        {
        }
    }
}
