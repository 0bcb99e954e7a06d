/*
 * Paging shapes: a request with a text query, a count, an offset and a filter list, and a response
 * pairing one page's items with a total count.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Common
{
    public class BasePagedRequest
    {
        public string Query { get; set; }
        public int Count { get; set; }
        public int Offset { get; set; }
        public List<FilterCondition> FilterConditions { get; set; }
    }

    public class BasePagedResponse<T>
    {
        public List<T> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
