/*
 * Flags selecting email message parts, one bit each. For example, Body | HtmlBody is 2 + 4 = 6,
 * and all eight flags together make 255.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    [Flags]
    public enum EmailMessageDataItems
    {
        None = 0,

        Labels = 1 << 0,

        Body = 1 << 1,

        HtmlBody = 1 << 2,

        WasRead = 1 << 3,

        Important = 1 << 4,

        IsRevoked = 1 << 5,

        Uid = 1 << 6,

        FolderId = 1 << 7
    }
}
