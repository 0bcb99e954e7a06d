/*
 * Contract for the login data a request supplies, so login code can read one shape from different
 * request types. It declares only settable properties. UserId and UserActionType are nullable, so
 * an absent value stays distinct from zero.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// What a login needs from the request (LoginRequest).
    /// </summary>
    public interface ILoginCredentials
    {
        string LoginAs { get; set; }

        string Login { get; set; }

        string LoginLdap { get; set; }

        string Password { get; set; }

        string PasswordHash { get; set; }

        string CryptedPassword { get; set; }

        string DeviceId { get; set; }

        long? UserId { get; set; }

        string ApplicationType { get; set; }

        string Ip { get; set; }

        string SystemName { get; set; }

        string CustomerCode { get; set; }

        ApiContext ApiContext { get; set; }

        int? UserActionType { get; set; }
    }
}
