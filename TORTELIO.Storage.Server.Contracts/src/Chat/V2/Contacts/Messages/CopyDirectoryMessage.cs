/*
 * Asks to copy the listed items into a target directory under the given CopyRules value, with a
 * task tracking progress.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class CopyDirectoryMessage
    {
        public List<long> Items { get; set; }


        public long ToDirectoryId { get; set; }


        public UserTask Task { get; set; }


        public CopyRules Rule { get; set; }
    }
}
