/*
 * Carries the profile user with old and new password strings.
 */
using TORTELIO.Storage.Server.Services.Impl.Profiles;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class UpdateProfileRequestV2
    {
        public ProfileUser User { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
