using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    /// <summary>
    /// Associates the listed documents with a numeric entity in the named index.
    /// </summary>
    public class LinkDocumentRequest
    {
        /// <summary>
        /// Entity id 
        /// </summary>
        public long EntityId { get; set; }

        /// <summary>
        /// Link documents ids
        /// </summary>
        public List<string> DocumentIds { get; set; }

        /// <summary>
        /// Название индекса
        /// </summary>
        public string IndexName { get; set; }
    }
}
