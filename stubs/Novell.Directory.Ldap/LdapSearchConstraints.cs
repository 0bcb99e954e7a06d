// Stand-in for Novell.Directory.Ldap: options of a search (referrals, controls).
using System;

namespace Novell.Directory.Ldap
{
    public class LdapSearchConstraints
    {
        public bool ReferralFollowing { get; set; }

        internal LdapControl[] Controls { get; private set; } = Array.Empty<LdapControl>();

        public void SetControls(params LdapControl[] controls)
        {
            Controls = controls ?? Array.Empty<LdapControl>();
        }
    }
}
