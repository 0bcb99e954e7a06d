/*
 * Carries the list of avatar entities that a delete avatar message names.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public sealed class DeleteAvatarImageMessage
    {
        public List<PersistAvatarEntity> Entities { get; set; }
    }
}
