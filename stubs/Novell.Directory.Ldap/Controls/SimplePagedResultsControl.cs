// Stand-in for Novell.Directory.Ldap: simple paged results request (RFC 2696).
using System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap.Controls
{
    public class SimplePagedResultsControl : LdapControl
    {
        private readonly int _pageSize;
        private readonly byte[] _cookie;

        public SimplePagedResultsControl(int pageSize, byte[] cookie)
        {
            _pageSize = pageSize;
            _cookie = cookie;
        }

        internal override DirectoryControl ToDirectoryControl()
        {
            return new PageResultRequestControl(_pageSize) { Cookie = _cookie ?? new byte[0] };
        }
    }
}
