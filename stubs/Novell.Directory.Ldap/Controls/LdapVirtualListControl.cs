// Stand-in for Novell.Directory.Ldap: virtual list view request and response (page of a sorted search).
using System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap.Controls
{
    public class LdapVirtualListControl : LdapControl
    {
        private readonly int _beforeCount;
        private readonly int _afterCount;
        private readonly int _offset;
        private readonly int _contentCount;

        /// <summary>offset is the 1-based position of the target entry, contentCount the client's estimate of the list size.</summary>
        public LdapVirtualListControl(int beforeCount, int afterCount, int offset, int contentCount)
        {
            _beforeCount = beforeCount;
            _afterCount = afterCount;
            _offset = offset;
            _contentCount = contentCount;
        }

        internal override DirectoryControl ToDirectoryControl()
        {
            return new VlvRequestControl(_beforeCount, _afterCount, _offset) { EstimateCount = _contentCount };
        }
    }

    public class LdapVirtualListResponse : LdapControl
    {
        internal LdapVirtualListResponse(int contentCount)
        {
            ContentCount = contentCount;
        }

        /// <summary>The server's count of entries in the whole list.</summary>
        public int ContentCount { get; }

        internal override DirectoryControl ToDirectoryControl()
        {
            return null;
        }
    }
}
