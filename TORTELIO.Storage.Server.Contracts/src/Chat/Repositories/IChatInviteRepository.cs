/*
 * Reads invites by contact id and saves them as a batch.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatInviteRepository
    {
        List<ChatInviteEntity> Get (long contactId);

        void Save (List<ChatInviteEntity> request);
    }
}
