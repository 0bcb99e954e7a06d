/*
 * Carries an owner user and a list of imported user ids, any of which may be null.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public class GetApprovedByContactListRequest
    {
        public TORTELIO.Storage.Server.Contracts.Models.User OwnerUser { get; set; }
        public List<long?> ImportedUserIds { get; set; }
    }
}
