/*
 * Search criteria that SearchService.Search serializes to JSON and posts as they are. Unset
 * nullable dates are sent as null, and unset Count and Offset are sent as 0.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest.Entities
{
    public class SearchDocumentRequest
    {
        public List<string> Ids { get; set; }

        public string Query { get; set; }
        
        public DateTime? StartTimestamp { get; set; }
        
        public DateTime? EndTimestamp { get; set; }

        public string Field { get; set; }

        /// <summary>
        /// Count and Offset are plain ints, so they are sent as 0 unless they are assigned.
        /// </summary>
        public int Count { get; set; }

        public int Offset { get; set; }
        
        public List<string> Fields { get; set; }

        public string Order { get; set; }

        public DateTime? StartPublish { get; set; }
        
        public DateTime? EndPublish { get; set; }
        
        public string IndexName { get; set; }

        public bool IsShort { get; set; }
    }
}
