/*
 * Carries input for paging and filtering a list: a text query, an optional id list, the acting
 * user, an offset and count, and an optional sort field and order.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public sealed class ListOptions
    {
        public string Query { get; set; }

        public List<long> Ids { get; set; }

        public User User { get; set; }

        public long Offset { get; set; }

        public long Count { get; set; }

        public int? SortOrder { get; set; }

        public string SortField { get; set; }
    }
}
