using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Entities
{
    /// <summary>
    /// Type names stored in ContactMetaInfo.Type; these strings are matched exactly, so renaming
    /// one changes the stored value.
    /// </summary>
    public static class ContactTypeConsts
    {
        public static readonly string Email = "Email";
        public static readonly string Phone = "Phone";
        public static readonly string WorkPhone = "WorkPhone";
        public static readonly string LocalPhone = "LocalPhone";
        public static readonly string MobilePhone = "MobilePhone";
        public static readonly string Address = "Address";
        public static readonly string WorkAddress = "WorkAddress";
    }

    /// <summary>
    /// User search; each set filter narrows the result, and Offset and Size page it.
    /// </summary>
    public sealed class GetUserRequest
    {
        /// <summary>
        /// Search string.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Filter by full name
        /// </summary>
        public string[] Names { get; set; }

        /// <summary>
        /// Search by user IDs.
        /// </summary>
        public List<long> Ids { get; set; }

        /// <summary>
        /// Filter by roles.
        /// </summary>
        public List<long> RoleIds { get; set; }

        /// <summary>
        /// Filter by address book.
        /// </summary>
        public long[] AddressBookIds { get; set; }

        public List<int> CustomerIds { get; set; }

        public bool? OnlyCurrentCustomer { get; set; }

        /// <summary>
        /// Zero-based number of users to skip.
        /// </summary>
        public int Offset { get; set; } = 0;

        public int Size { get; set; }

        public Dal.Auth.UserSortField? SortOrderField { get; set; }

        public Contracts.SortMode SortOrder { get; set; }

        /// <summary>
        /// Caller whose rights and customer scope apply to the search.
        /// </summary>
        public Contracts.Models.User User { get; set; }

        public bool IsConCut { get; set; }

        /// <summary>
        /// For Api v2
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// For Api v2
        /// </summary>
        public string Phone { get; set; }
    }
}
