// Stand-in for Novell.Directory.Ldap: the entries a search returned, read one by one.
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    public interface ILdapSearchResults
    {
        bool HasMore();

        /// <summary>The next entry; a search reference that was not followed throws LdapReferralException.</summary>
        LdapEntry Next();
    }

    public class LdapSearchResults : ILdapSearchResults
    {
        private readonly Queue<object> _items;

        internal LdapSearchResults(IEnumerable<object> items, LdapControl[] responseControls)
        {
            _items = new Queue<object>(items);
            ResponseControls = responseControls;
        }

        public LdapControl[] ResponseControls { get; }

        public bool HasMore()
        {
            return _items.Count > 0;
        }

        public LdapEntry Next()
        {
            var item = _items.Dequeue();
            return item as LdapEntry ?? throw new LdapReferralException("Search result reference: " + item);
        }
    }
}
