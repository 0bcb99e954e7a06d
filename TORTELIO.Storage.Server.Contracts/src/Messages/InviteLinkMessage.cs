/*
 * Carries a link data model, its link item and two users, User and ToUser, as one message payload.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
    public sealed class InviteLinkMessage
    {
        public LinkDataModel LinkDataModel { get; set; }

        public LinkItem LinkItem { get; set; }

        public User User { get; set; }

        public User ToUser { get; set; }
    }
}
