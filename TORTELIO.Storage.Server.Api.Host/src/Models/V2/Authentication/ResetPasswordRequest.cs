/*
 * Identifies a user for password reset by an optional id, an email or an additional email.
 */
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class ResetPasswordRequest
    {
        public long? UserId { get; set; }

        public string Email { get; set; }
        
        public string AdditionalEmail { get; set; }
    }
}
