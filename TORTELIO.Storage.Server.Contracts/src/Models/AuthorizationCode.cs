using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// One-time OAuth authorization code issued to a user for a client (table AuthorizationCode).
    /// </summary>
    public class AuthorizationCode
    {
        public long Id { get; set; }

        public string ClientId { get; set; }

        public string Code { get; set; }

        public long UserId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
