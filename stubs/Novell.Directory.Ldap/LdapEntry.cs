// Stand-in for Novell.Directory.Ldap: a directory entry, its DN and attributes.
namespace Novell.Directory.Ldap
{
    public class LdapEntry
    {
        private readonly LdapAttributeSet _attributes;

        public LdapEntry(string dn, LdapAttributeSet attributes)
        {
            Dn = dn;
            _attributes = attributes ?? new LdapAttributeSet();
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet()
        {
            return _attributes;
        }
    }
}
