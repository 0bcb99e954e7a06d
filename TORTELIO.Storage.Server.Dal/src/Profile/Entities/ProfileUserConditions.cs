/*
 * Collects the filter, paging and sort inputs for a user profile search. These include customer
 * scope, a text query and id lists for statuses, roles, positions, supervisors, types, genders,
 * addresses and quotas. Nullable from/to ranges cover dates and quota use, and a further list
 * gives ids to skip. Members marked Obsolete produce a compiler warning wherever they are used.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Profile.Entities
{
    public class ProfileUserConditions
    {
        public int? CustomerId { get; set; }
        
        public string Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Marked obsolete; UserStatuses beside it holds long ids rather than UserStatus values.
        /// </summary>
        [Obsolete("Old")]
        public List<UserStatus> Statuses { get; set; }
        public List<long> UserStatuses { get; set; }

        public List<long> Roles { get; set; }

        [Obsolete("Old")]
        public List<long> Departments { get; set; }
        
        /// <summary>
        /// Marked obsolete and holds a single nullable value, while EmailActivation next to it
        /// takes a list.
        /// </summary>
        [Obsolete("Old")]
        public long? EmailActivated { get; set; }

        public List<long> EmailActivation { get; set; }

        public ProfileSortField SortField { get; set; }

        public int? SortOrder { get; set; }

        public List<int> CustomerIds { get; set; }

        public IEnumerable<int> RoleCustomerIds { get; set; }

        public List<long> PositionIds { get; set; }

        public List<long> SupervisorIds { get; set; }

        public List<long> RoleTypes { get; set; }

        public List<long> UserTypes { get; set; }

        public List<long> Genders { get; set; }
        public List<long> AddressIds { get; set; }

        /// <summary>
        /// Each From/To pair is nullable, so either side of a range can be left open.
        /// </summary>
        public DateTime? BirtdateFrom { get; set; }

        public DateTime? BirtdateTo { get; set; }

        public DateTime? DateOfCreateFrom { get; set; }

        public DateTime? DateOfCreateTo { get; set; }

        public DateTime? LastVisitDateFrom { get; set; }

        public DateTime? LastVisitDateTo { get; set; }

        public List<long> QuotaIds { get; set; }

        public long? UsingQuotaSizeFrom { get; set; }

        public long? UsingQuotaSizeTo { get; set; }

        public IEnumerable<long> SkipIds { get; set; }
    }
}
