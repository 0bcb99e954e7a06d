/*
 * Flags enum whose Default is 0, so HasFlag(Default) is always true.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
    [Flags]
    public enum EmailFolderStatus
    {
        Default = 0,
        Open = 1
    }
}
