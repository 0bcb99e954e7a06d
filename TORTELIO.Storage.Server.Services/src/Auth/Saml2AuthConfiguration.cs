using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// A stored SAML 2.0 configuration: the settings of the "Saml2" section by key, the signing
    /// certificate and when it was read.
    /// </summary>
    public class Saml2AuthConfiguration
    {
        public IDictionary<string, string> Saml2 { get; set; }

        public byte[] Pfx { get; set; }

        public string PfxPassword { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
