/*
 * Entry keyed by UserId and NameKey like ConfirmRequestClear. It adds a hash key, a value, an
 * optional expiry and an int customer id.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public class ConfirmRequestsAdd
    {
        public long UserId { get; set; }

        public string NameKey { get; set; }

        public string HashKey { get; set; }

        public string Value { get; set; }

        public DateTime? Expired { get; set; }

        public int CustomerId { get; set; }
    }
}
