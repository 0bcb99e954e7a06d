// Stand-in for Novell.Directory.Ldap: the arguments of a paged search.
namespace Novell.Directory.Ldap
{
    public class SearchOptions
    {
        public SearchOptions(string searchBase, int scope, string filter, string[] targetAttributes, bool typesOnly, LdapSearchConstraints searchConstraints)
        {
            SearchBase = searchBase;
            Scope = scope;
            Filter = filter;
            TargetAttributes = targetAttributes;
            TypesOnly = typesOnly;
            SearchConstraints = searchConstraints;
        }

        /// <summary>
        /// These getters are internal here, while Novell's SearchOptions makes them public.
        /// </summary>
        internal string SearchBase { get; }

        internal int Scope { get; }

        internal string Filter { get; }

        internal string[] TargetAttributes { get; }

        internal bool TypesOnly { get; }

        internal LdapSearchConstraints SearchConstraints { get; }
    }
}
