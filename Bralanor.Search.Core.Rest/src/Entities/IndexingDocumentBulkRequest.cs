/*
 * Batch of documents for one index, POSTed as JSON to the indexing endpoint.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class IndexingDocumentBulkRequest
{
    public List<IndexDocumentData> Items { get; set; }
    public DateTime? Date { get; set; }
    public string IndexName { get; set; }
}
