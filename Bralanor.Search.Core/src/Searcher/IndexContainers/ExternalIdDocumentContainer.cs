/*
 * Binds an external string id to the internal long document ids filed under it.
 */
namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal sealed class ExternalIdDocumentContainer : DocumentContainerBase<string, long>
    {
        public ExternalIdDocumentContainer(string id) : base(id)
        {
        }

        public ExternalIdDocumentContainer(string id, long value) : base(id, value)
        {
        }
    }
}
