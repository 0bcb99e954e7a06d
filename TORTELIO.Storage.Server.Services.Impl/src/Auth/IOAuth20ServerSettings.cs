namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Signing keys and token lifetimes (hours) of the OAuth 2.0 server.
    /// </summary>
    public interface IOAuth20ServerSettings
    {
        string SigningCertificateFile { get; }

        int AccessTokenExpiration { get; }

        int RefreshTokenExpiration { get; }

        string CertPath { get; }

        string KeyPath { get; }
    }
}
