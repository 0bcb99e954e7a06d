using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Emails
{
    /// <summary>
    /// Address book query; unset filters are ignored, and Offset and Count page the result.
    /// </summary>
    public sealed class AddressBookRequestData
    {
        /// <summary>
        /// Filter by user IDs.
        /// </summary>
        public long[] Ids { get; set; }

        /// <summary>
        /// Filter by customers.
        /// </summary>
        public int[] CustomerIds { get; set; }

        /// <summary>
        /// Filter contacts book by contact IDs.
        /// </summary>
        public System.Collections.Generic.List<long> ContactIds { get; set; }

        /// <summary>
        /// Filter by user roles.
        /// </summary>
        public System.Collections.Generic.List<long> RoleIds { get; set; }

        /// <summary>
        /// Search term.
        /// </summary>
        public string Like { get; set; }

        /// <summary>
        /// Search by email.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Search by phone.
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Maximum records count.
        /// </summary>
        public int? Count { get; set; }

        /// <summary>
        /// Offset.
        /// </summary>
        public int Offset { get; set; } = 0;

        /// <summary>
        /// Sort order.
        /// </summary>
        public Contracts.SortMode SortOrder { get; set; }

        /// <summary>
        /// When null, SortOrder has no field to apply to and the service picks its own.
        /// </summary>
        public Dal.Auth.UserSortField? OrderField { get; set; }

        // Just to move authentication out from the service
        public User User { get; set; }
    }
}
