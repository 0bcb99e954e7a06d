// Stand-in for Novell.Directory.Ldap: the attributes of an entry.
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    public class LdapAttributeSet : List<LdapAttribute>
    {
    }
}
