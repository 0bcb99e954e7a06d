/*
 * Folder markers as bit flags, so values can combine, for example Inbox | Important is 257.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    [Flags]
    public enum EmailFolderType
    {
        Inbox = 1,


        Outbox = 2,


        Sent = 4,


        Draft = 8,


        Junk = 16,


        Spam = 32,


        Trash = 128,


        Important = 256,


        Archive = 512,


        Default = 1024,

        Favorite = 2048,
        Custom = 4096,
        All = 8192,
        /// <summary>
        /// Drafts and Sending are aliases of Draft and Outbox, not new bits.
        /// </summary>
        Drafts = Draft,
        Sending = Outbox
    }
}
