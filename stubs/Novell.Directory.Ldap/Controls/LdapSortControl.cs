// Stand-in for Novell.Directory.Ldap: server-side sort request (RFC 2891).
using System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap.Controls
{
    public class LdapSortKey
    {
        public LdapSortKey(string attribute)
        {
            Attribute = attribute;
        }

        internal string Attribute { get; }
    }

    public class LdapSortControl : LdapControl
    {
        private readonly LdapSortKey _key;
        private readonly bool _critical;

        public LdapSortControl(LdapSortKey key, bool critical)
        {
            _key = key;
            _critical = critical;
        }

        internal override DirectoryControl ToDirectoryControl()
        {
            return new SortRequestControl(_key.Attribute, false) { IsCritical = _critical };
        }
    }
}
