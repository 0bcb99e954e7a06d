/*
 * Carries a request to archive a directory: the documents to include, the directory id, the
 * tracking task and the requesting user.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ArchiveDirectoryMessage
    {
        public List<long> DocumentIds { get; set; }


        public long DirectoryId { get; set; }


        public UserTask Task { get; set; }


        public User User { get; set; }
    }
}
