/*
 * Returns default user filters, each with its filter type, a list of catalog items and its own
 * total count.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class DefaultUserFiltersResponse
    {
        public List<DefaultUserFilter> DefaultFilters { get; set; }
    }

    public class DefaultUserFilter
    {
        public FilterType Type { get; set; }
        public List<CatalogValue> Items { get; set; }
        public int TotalCount { get; set; }
    }
}
