/*
 * Defines a role list result, made of a total count and per-role summaries, and the filter types a
 * role list request uses: role types, a numeric range, parent ids, user ids, and change and create
 * date ranges.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.Roles
{
    public class GetFilteredRolesListResponse
    {
        public int TotalCount { get; set; }
        
        public List<RoleInfo> Roles { get; set; }
    }

    public class RoleInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public DateTime DateOfCreate { get; set; }

        public DateTime? ChangeDate { get; set; }

        /// <summary>
        /// UserCount is counted per role and is separate from the response's TotalCount of roles.
        /// </summary>
        public int UserCount { get; set; }
    }

    public class NumberRange
    {
        /// <summary>
        /// Both bounds are non-nullable ints, so a bound that is not set reads as 0.
        /// </summary>
        public int From { get; set; }
        
        public int To { get; set; }
    }

    public sealed class RoleFilters
    {
        public List<RoleType> RoleTypes { get; set; }
        
        public NumberRange Range { get; set; }
        
        public List<long> ParentIds { get; set; }
        
        public List<long> UserIds { get; set; }
        
        public DateRangeModel ChangeRange { get; set; }
        
        public DateRangeModel CreateRange { get; set; }
    }
}
