/*
 * Declares the SSO login and logout URLs as settable strings.
 */
namespace TORTELIO.Storage.Server.Services
{
    public interface ISsoSettings
    {
        string LoginUrl { get; set; }
        string LogoutUrl { get; set; }
    }
}
