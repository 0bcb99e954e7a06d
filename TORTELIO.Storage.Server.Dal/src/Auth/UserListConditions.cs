/*
 * Filter for listing users by id, customer, status, gender and type. It takes a text query, pages
 * by Offset and Count, and has an optional sort field and direction.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class UserListConditions
    {
        public List<int> Ids { get; set; }

        public List<int> CustomerIds { get; set; }

        public string Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Set this flag to ask for role data along with the users.
        /// </summary>
        public bool WithRoles { get; set; }

        public List<UserStatus> Statuses { get; set; }

        public List<TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Gender> Genders { get; set; }

        /// <summary>
        /// Для фрейма пользователя и каталога.
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        public Contracts.SortMode SortOrder { get; set; }

        /// <summary>
        /// A separate search flag from UseLike on the contact and address book requests. This one
        /// is named CanLikeSearch.
        /// </summary>
        public bool CanLikeSearch { get; set; }

        public long? CurrentUserId { get; set; }

        /// <summary>
        /// Nullable, so leaving it null sets no user type.
        /// </summary>
        public TORTELIO.Storage.Server.Contracts.Chat.V2.Users.UserType? Type { get; set; }
    }
}
