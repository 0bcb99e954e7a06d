/*
 * Data shapes for the profile user list. GetProfileUsersRequest carries paging, sorting and skip
 * ids into ProfileService, which fills one ProfileUser per row through MapUser and wraps the page
 * in ProfileUsersResponse. PositionInfoModel is the per-position entry inside
 * ProfileUser.Positions.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Common;


namespace TORTELIO.Storage.Server.Services.Impl.Profiles
{
    public class ProfileUser
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string Email { get; set; }

        public DateTime? BirthDate { get; set; }

        public string Login { get; set; }

        [Obsolete("Old")]
        public CatalogValue Department { get; set; }

        public UserType Type { get; set; }

        public string Position { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Set only for users with a photo, as a URL built from the user id and the site URL.
        /// </summary>
        public string Avatar { get; set; }

        /// <summary>
        /// ProfileService fills UserStatus and Status from the same source value.
        /// </summary>
        public UserStatus UserStatus { get; set; }

        public UserStatus Status { get; set; }

        public List<RoleType> RoleTypes { get; set; }

        public List<CatalogValue> Roles { get; set; }

        public CatalogValue City { get; set; }

        public string NewPassword { get; set; }

        public string OldPassword { get; set; }

        public string Profile { get; set; }

        /// <summary>
        /// Null, not empty, when the user has no positions; Address below is an empty string when
        /// no address path is found.
        /// </summary>
        public List<PositionInfoModel> Positions { get; set; }
        public string Address { get; set; }
        public DateTime DateOfCreate { get; set; }
        public DateTime LastVisitDate { get; set; }

        /// <summary>
        /// Null when the user has no quota size.
        /// </summary>
        public StorageQuotaModel DataStorageQuota { get; set; }
        public CatalogValue Customer { get; set; }
        public bool IsConfirmed { get; set; }
    }

    public class ProfileUsersResponse
    {
        /// <summary>
        /// Number of all matching users, not only those in Users; Count is the page size after the
        /// 200 cap.
        /// </summary>
        public int TotalCount { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }

        public List<ProfileUser> Users { get; set; }
    }


    public class GetProfileUsersRequest : BasePagedRequest
    {
        public Filters Filters { get; set; }

        public string ServerUrl { get; set; }

        /// <summary>
        /// Passed unchanged into the repository conditions.
        /// </summary>
        public List<long> SkipIds { get; set; }

        public ProfileSortField SortField { get; set; }

        public int? SortOrder { get; set; }
    }

    public class Filters
    {
        public List<long> Active { get; set; }

        public List<long> Roles { get; set; }

        public List<long> Department { get; set; }

        public List<long> Email { get; set; }
    }

    public class PositionInfoModel
    {
        public long Id { get; set; }

        public string Position { get; set; }

        public long? ParentUserId { get; set; }

        public string ParentUserName { get; set; }
    }
}
