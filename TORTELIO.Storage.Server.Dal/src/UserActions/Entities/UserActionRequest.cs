/*
 * Filters user actions by user ids, action types, entity types and customer ids, with an optional
 * date range, text pattern, offset and page size.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.UserActions.Entities
{
    public sealed class UserActionRequest
    {
        public List<long> UserIds { get; set; }

        public List<long> Types { get; set; }

        public List<int> EntityTypes { get; set; }

        public System.DateTime? StartDate { get; set; }

        public System.DateTime? EndDate { get; set; }

        public int? Offset { get; set; }
        
        public string Like { get; set; }

        public int? Size { get; set; }

        public IEnumerable<int> CustomerIds { get; set; }
    }
}
