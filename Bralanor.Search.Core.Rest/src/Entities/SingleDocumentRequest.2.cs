/*
 * Body that the single-document overload of SearchService.Indexing posts as JSON to the add
 * endpoint. Unlike the bulk form, it carries the text and title as plain properties rather than as
 * a list of fields.
 */
using System;

namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class SingleDocumentRequest
    {
        public string Id { get; set; }
        
        public string Text { get; set; }

        public string  Title { get; set; }
        
        public bool Overwrite { get; set; }
        
        public DateTime? PublishTime { get; set; }
        
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Название индекса
        /// </summary>
        public string IndexName { get; set; }
    }
}
