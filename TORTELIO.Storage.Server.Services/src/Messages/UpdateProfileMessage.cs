/*
 * Pairs the new profile data with the user the profile belongs to.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class UpdateProfileMessage
    {
        public UpdateProfileRequest NewProfile { get; set; }
        public User User { get; set; }
    }
}
