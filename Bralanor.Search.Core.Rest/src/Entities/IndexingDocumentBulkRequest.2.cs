/*
 * Body that the bulk overload of SearchService.Indexing posts as JSON: several documents sent to
 * one named index.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class IndexingDocumentBulkRequest
    {
        public List<IndexDocumentData> Items { get; set; }
        
        public DateTime? Date { get; set; }
        
        public string IndexName { get; set; }
    }
}
