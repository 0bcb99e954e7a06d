/*
 * Body that SearchService.DeleteDocument posts as JSON, naming the document ids to remove and
 * their index.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class DeleteDocumentRequest
    {
        public List<string> Ids { get; set; }
        
        public string IndexName { get; set; }
    }
}
