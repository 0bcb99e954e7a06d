/*
 * Returns only the status of a password change.
 */
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class ChangePasswordByUserResponse
    {
        public ChangePasswordStatus Status { get; set; }
    }
}
