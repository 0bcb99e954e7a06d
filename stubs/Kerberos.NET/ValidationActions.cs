// Plain stand-in for Kerberos.NET: the checks made on a decrypted ticket.
using System;

namespace Kerberos.NET
{
    [Flags]
    public enum ValidationActions
    {
        None = 0,
        All = -1
    }
}
