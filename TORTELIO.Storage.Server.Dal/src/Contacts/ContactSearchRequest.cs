using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Dal.Contacts
{
    public sealed class ContactSearchRequest
    {
        /// <summary>
        /// UseLike defaults to true here, while a new UserAddressBookRequest has it false; keep
        /// this in mind when moving callers between the two.
        /// </summary>
        public ContactSearchRequest()
        {
            UseLike = true;
        }

        public bool IsConcut { get; set; }

        public string Query { get; set; }

        /// <summary>
        /// CATALOG: ShowAllOrganizationAndUsers.
        /// CATALOG: ShowOwnOrganization.        
        /// USER_FRAME: ExchangeOutlook.
        /// SUPERADMIN: From API call.
        /// </summary>
        public List<int> CustomerIds { get; set; }

        /// <summary>
        /// USER_FAME: ExchangeOutlook.
        /// </summary>
        public List<long> RoleIds { get; set; }

        /// <summary>
        /// Ids, CustomerIds and RoleIds stay null unless set.
        /// </summary>
        public List<long> Ids { get; set; }

        public bool UseLike { get; set; }

        /// <summary>
        /// Offset and Size are plain ints and both default to zero.
        /// </summary>
        public int Offset { get; set; }

        public int Size { get; set; }

        /// <summary>
        /// USER_FRAME: UserOptions.SortBy.
        /// SETTINGS: UserDataBinding.SortField.
        /// CATALOG: UserBinding.SortOrder.
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        /// <summary>
        /// USER_FRAME: UserOptions.SortAsc.
        /// CATALOG: UserBinding.SortOrder.
        /// </summary>
        public SortMode? SortOrder { get; set; }

        /// <summary>
        /// USER_FRAME: ExchangeOutlook, Guid.Empty.
        /// SERVICES: Everywhere.
        /// SETTINGS: UserDataBinding.Email.
        /// CATALOG: UserBinding.Email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// SETTINGS: UserDataBinding.PhoneNumber.
        /// CATALOG: UserBinding.PhoneNumber.
        /// </summary>
        public string Phone { get; set; }
    }
}
