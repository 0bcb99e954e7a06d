/*
 * Declares avatar upload returning a long id, and deletion of a batch of stored avatar entities.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IAvatarUploadService
    {
        long UploadAvatar(AvatarUpdateData file);

        void DeleteAvatar(IEnumerable<PersistAvatarEntity> entities);
    }
}
