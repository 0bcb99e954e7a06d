/*
 * Request for SearchService.GetByIds, which waits until IndexName is ready and then posts this
 * object as JSON.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class GetDocumentRequest
    {
        public List<string> Ids { get; set; }
        
        public string IndexName { get; set; }
        
        public List<string> Fields { get; set; }
    }
}
