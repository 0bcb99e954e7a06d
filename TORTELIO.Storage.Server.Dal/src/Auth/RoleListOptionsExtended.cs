/*
 * Widens the basic role filter with type, user, parent and customer lists and ids to skip. It adds
 * optional change and creation date ranges, an optional int range and a sort field.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class RoleListOptionsExtended : RoleListOptions
    {
        public List<RoleType> Types { get; set; }

        public List<long> UserIds { get; set; }

        public List<long> ParentIds { get; set; }

        /// <summary>
        /// FromRange and ToRange are nullable, so either bound can be left open.
        /// </summary>
        public int? FromRange { get; set; }

        public int? ToRange { get; set; }

        public DateTime? ChangeFrom { get; set; }

        public DateTime? ChangeTo { get; set; }

        public DateTime? CreateFrom { get; set; }

        public DateTime? CreateTo { get; set; }

        public RoleSortField SortField { get; set; }

        /// <summary>
        /// The sort direction is a nullable int here, not the SortMode enum used by the other
        /// request types.
        /// </summary>
        public int? SortOrder { get; set; }

        public List<int> CustomerIds { get; set; }

        public List<long> SkipIds { get; set; }
    }
}
