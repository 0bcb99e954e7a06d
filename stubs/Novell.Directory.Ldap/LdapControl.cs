// Stand-in for Novell.Directory.Ldap: a request or response control of a search.
using System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public abstract class LdapControl
    {
        /// <summary>The control as the protocol library sends it; null for response controls.</summary>
        internal abstract DirectoryControl ToDirectoryControl();
    }
}
