/*
 * Filter for listing sign-in actions by text, user ids, an optional date range, action types and
 * customer ids. It also holds paging through Count and Offset and a sort field with a direction.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class AuthUserActionsConditions
    {
        public string Query { get; set; }

        public IEnumerable<long> UserIds { get; set; }

        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        public IEnumerable<AuthActionType> Types { get; set; }

        public int Count { get; set; }

        public int Offset { get; set; }

        public AuthUserActionsSortField SortField { get; set; }

        public SortMode SortDirection { get; set; }

        public IEnumerable<int> CustomerIds { get; set; }
    }
}
