/*
 * Carries a list of contacts to import and a nullable user id, so a message may name no user.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Services.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class ImportContactMessage
    {
        public List<ImportContact> Contacts { get; set; }

        public long? UserId { get; set; }
    }
}
