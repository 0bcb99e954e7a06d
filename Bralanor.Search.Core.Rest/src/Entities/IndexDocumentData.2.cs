/*
 * One entry of IndexingDocumentBulkRequest.Items. Newtonsoft writes the unset nullable dates as
 * JSON null, and Overwrite as false when not assigned.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class IndexDocumentData
    {
        public string Id { get; set; }
        
        public List<IndexFieldData> Fields { get; set; }
        
        public DateTime? PublishTime { get; set; }
        
        public DateTime? Timestamp { get; set; }
        
        public bool Overwrite { get; set; }
    }
}
