/*
 * Request shapes for indexing, where a request holds a list of documents for one index and each
 * document holds an id, name-value fields, optional times and an overwrite flag.
 */
using Bralanor.Search.Core.Documents;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Controllers.Entities
{
    public sealed class DocumentData
    {
        public string Id { get; set; }
        public List<FieldDocumentData> Fields { get; set; }

        /// <summary>
        /// If this is null, GetDocument falls back to the current UTC time, and Timestamp below
        /// does the same.
        /// </summary>
        public DateTime? PublishTime { get; set; }

        public DateTime? Timestamp { get; set; }

        public bool Overwrite { get; set; }
    }

    public sealed class DocumentDataIndexRequest
    {
        public List<DocumentData> Items { get; set; }

        public DateTime? Date { get; set; }

        public string IndexName { get; set; }
    }

    public sealed class FieldDocumentData
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
