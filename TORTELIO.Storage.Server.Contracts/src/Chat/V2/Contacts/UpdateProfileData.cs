/*
 * Bundles a profile update request with the current user, the device, a server url name and a flag
 * for password checking.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class UpdateProfileData
    {
        public UpdateProfileRequest NewProfile { get; set; }

        public User User { get; set; }

        public Device Device { get; set; }

        public string UrlServerName { get; set; }

        public bool IsCheckPassword { get; set; }
    }
}
