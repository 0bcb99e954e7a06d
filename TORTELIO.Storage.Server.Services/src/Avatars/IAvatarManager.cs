using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.V2.Users
{
    /// <summary>
    /// Avatar images of users and contacts, with their stored records.
    /// </summary>
    public interface IAvatarManager
    {
        AvatarData GetAvatar(long id, int numPhoto);

        AvatarData GetAvatar(long id, AvatarType type, int numPhoto);

        IEnumerable<AvatarEntity> GetAvatarsInfo(IEnumerable<long> ids, AvatarType type = AvatarType.User);

        /// <summary>
        /// Avatars of the contacts, each with its image as Base64.
        /// </summary>
        IEnumerable<AvatarData> GetAvatarContacts(IEnumerable<long> contactIds);
    }
}
