/*
 * Property bag for one OAuth client application record. Every member is a plain settable property,
 * so nothing here checks or derives a value; callers fill and read it directly.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// OAuth client application (table AuthClients).
    /// </summary>
    public class AuthClient
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string RedirectUrl { get; set; }

        public string ApplicationKey { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
