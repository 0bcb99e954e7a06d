using System;

namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// What a session cookie packs: the tenant, the user id and the forwarded value.
    /// </summary>
    public class DecryptCookieResponse
    {
        public int Tenant { get; set; }

        public Guid UserId { get; set; }

        public string Forwarded { get; set; }
    }
}
