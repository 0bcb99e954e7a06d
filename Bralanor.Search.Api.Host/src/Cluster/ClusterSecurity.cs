/*
 * Guards calls between peers with a shared secret. Incoming requests must carry it in the
 * X-Bralanor-Cluster-Secret header, and outgoing messages get that header added.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>Checks an internal call of another member.</summary>
    public sealed class ClusterSecurity
    {
        private readonly byte[] _secretBytes;
        private readonly string _secret;

        public ClusterSecurity(ClusterSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            // A null secret becomes empty. Then every request is authorized, and nothing is added
            // to outgoing messages.
            _secret = settings.Secret ?? string.Empty;
            _secretBytes = Encoding.UTF8.GetBytes(_secret);
        }

        public bool HasSecret => _secretBytes.Length > 0;

        public bool IsAuthorized(HttpRequest request)
        {
            if (!HasSecret)
                return true;

            if (!request.Headers.TryGetValue("X-Bralanor-Cluster-Secret", out var value))
                return false;

            var given = Encoding.UTF8.GetBytes(value.ToString());
            // FixedTimeEquals takes the same time wherever the bytes differ and returns false for
            // a different length. A header sent with several values is joined into one string, so
            // it does not match.
            return CryptographicOperations.FixedTimeEquals(given, _secretBytes);
        }

        public void Apply(HttpRequestMessage message)
        {
            if (HasSecret)
                message.Headers.Add("X-Bralanor-Cluster-Secret", _secret);
        }
    }
}
