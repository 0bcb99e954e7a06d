using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Common.Extensions
{
    /// <summary>
    /// One page of rows and the number of rows matching the query over all pages.
    /// </summary>
    public class EnumerablePaging<T>
    {
        public List<T> Data { get; set; }

        public int TotalCount { get; set; }
    }
}
