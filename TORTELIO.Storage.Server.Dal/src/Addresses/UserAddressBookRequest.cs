/*
 * Search options for address book entries: filters by id, address book, email or phone, a text
 * query with a UseLike switch, paging through Offset and Size, and an optional sort field with a
 * direction.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookRequest
    {
        public long[] Ids { get; set; }

        public string Query { get; set; }

        public long[] AddressBookIds { get; set; }

        public bool UseLike { get; set; }

        public User User { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }

        public UserSortField? SortOrderField { get; set; }

        public SortMode SortOrder { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }
    }
}
