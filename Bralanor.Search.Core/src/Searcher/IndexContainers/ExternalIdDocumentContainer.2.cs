namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    /// <summary>
    /// Represent container for external Id - internal DocIds
    /// External id can have multiple DocIds
    /// </summary>
    internal sealed class ExternalIdDocumentContainer : DocumentContainerBase<string, long>
    {
        public ExternalIdDocumentContainer(string id) : base(id)
        {

        }
        /// <summary>
        /// Starts with one internal id stored, so adding that id again returns false.
        /// </summary>
        public ExternalIdDocumentContainer(string id, long value) : base(id, value)
        {
        }
    }
}
