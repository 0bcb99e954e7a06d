/*
 * Generic page wrapper: Items, an optional Offset, and a long TotalCount kept apart from the
 * number of items.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    public sealed class PagingResult<TValue>
    {
        public IEnumerable<TValue> Items { get; set; }

        public int? Offset { get; set; }

        public long TotalCount { get; set; }
    }
}
