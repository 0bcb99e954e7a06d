/*
 * Reads the OAuth20 configuration section: certificate file, the certificate and key folders, and
 * the token lifetimes in hours. A lifetime that is missing or not an integer falls back to 24
 * hours for access tokens and 720 hours (30 days) for refresh tokens. If GetElement returns null,
 * every property keeps its default, so both lifetimes stay at 0.
 */
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Configuration;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class OAuth20ServerSettings : SettingsBase, IOAuth20ServerSettings
    {
        protected override string SectionName => "OAuth20";

        public OAuth20ServerSettings()
        {
            var settings = GetElement(true);

            if (settings != null)
            {
                SigningCertificateFile = settings.GetSection("SigningCertificateFile")?.Value;
                CertPath = settings.GetSection("CertPath")?.Value;
                KeyPath = settings.GetSection("KeyPath")?.Value;

                if (int.TryParse(settings.GetSection("AccessTokenExpiration")?.Value, out var accessTokenExpiration))
                    AccessTokenExpiration = accessTokenExpiration;
                else
                    AccessTokenExpiration = 24;
                
                if (int.TryParse(settings.GetSection("RefreshTokenExpiration")?.Value, out var refreshExpiration))
                    RefreshTokenExpiration = refreshExpiration;
                else
                    RefreshTokenExpiration = 720;
            }
        }
        
        public string SigningCertificateFile { get; private set; }
        
        public int AccessTokenExpiration { get; private set; }
        
        public int RefreshTokenExpiration { get; private set; }
        
        public string CertPath { get; private set; }
        
        public string KeyPath { get; private set; }
    }
}
