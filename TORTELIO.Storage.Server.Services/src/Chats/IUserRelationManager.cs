/*
 * Declares updates of relation state between users and reads of user id lists, by request or by
 * owner id.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IUserRelationManager
    {
        ChatUserRelationState UpdateRelationState(UpdateRelationStateRequest request);

        List<long> GetUsersApprovedByContactList(GetApprovedByContactListRequest request);

        List<long> GetUserIds(long ownerId);
    }
}
