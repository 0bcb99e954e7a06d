/*
 * Asks to move the listed items into a target directory on behalf of a user, under a CopyRules
 * value, with a task tracking progress.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class MoveDirectoryMessage
    {
        public List<long> Items { get; set; }


        public long ToDirectoryId { get; set; }


        public UserTask Task { get; set; }


        public User User { get; set; }


        public CopyRules Rule { get; set; }
    }
}
