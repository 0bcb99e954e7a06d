/*
 * Returns filter items as catalog values with a total count, alongside an obsolete lowercase
 * filters list and its nested label, value and counter containers.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class ProfileFiltersResponse
    {
        /// <summary>
        /// The lowercase property names give lowercase keys when serialized, unless a naming policy
        /// renames them.
        /// </summary>
        [Obsolete("Удалим позже")]
        public List<FilterContainer> filters { get; set; }
        public List<CatalogValue> FilterItems { get; set; }
        public int TotalCount { get; set; }
    }
    
    [Obsolete("Удалим позже")]
    public class FilterContainer
    {
        public string label { get; set; }
        public string value { get; set; }
        public List<FilterValueContainer> list{ get; set; }
    }

    [Obsolete("Удалим позже")]
    public class FilterValueContainer
    {
        public string label { get; set; }
        public long value { get; set; }
        public long counter { get; set; }
    }
}
