/*
 * Filter for listing roles by customer, text query and role type. It can leave out given ids and
 * pages through Count and Offset.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class GetRolesRequest
    {
        public IEnumerable<int> CustomerIds { get; set; }

        public int Count { get; set; }

        public int Offset { get; set; }

        public string Query { get; set; }

        public IEnumerable<RoleType> Types { get; set; }

        /// <summary>
        /// Ids listed here are excluded from the result, whatever the other filters match.
        /// </summary>
        public IEnumerable<long> SkipIds { get; set; }
    }
}
