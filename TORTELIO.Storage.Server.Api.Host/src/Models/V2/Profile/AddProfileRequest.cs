/*
 * Carries a profile user together with the password to create it with.
 */
using TORTELIO.Storage.Server.Services.Impl.Profiles;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class AddProfileRequest
    {
        public ProfileUser User { get; set; }
        public string Password { get; set; }
    }
}
