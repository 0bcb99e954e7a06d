/*
 * Bundles a list of add-user requests with the id of the customer they belong to.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public class SaveImportedUsersMessage
    {
        public List<AddAdminUserRequest> Requests { get; set; }
        public int CustomerId { get; set; }
    }
}
