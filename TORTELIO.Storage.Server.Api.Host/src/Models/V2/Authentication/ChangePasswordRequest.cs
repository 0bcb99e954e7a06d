/*
 * Carries a new password, its confirmation, a reset flag and the target user id.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class ChangePasswordRequest
    {
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public bool IsPasswordReset { get; set; }
        public long UserId { get; set; }	
    }
}
