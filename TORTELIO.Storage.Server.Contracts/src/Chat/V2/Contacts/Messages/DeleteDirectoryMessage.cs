/*
 * Carries a request to delete one or more directories, with the requesting user and the task
 * tracking the work.
 */
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class DeleteDirectoryMessage
    {
        public User User { get; set; }


        public long[] DirectoryIds { get; set; }


        public UserTask Task { get; set; }
    }
}
