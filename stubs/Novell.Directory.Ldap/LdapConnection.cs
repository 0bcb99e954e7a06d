// Stand-in for Novell.Directory.Ldap: a connection to an LDAP server, handing on to
// System.DirectoryServices.Protocols.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Novell.Directory.Ldap.Controls;
using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapConnection : IDisposable
    {
        public const int DefaultPort = 389;

        public const int ScopeSub = 2;

        private Protocols.LdapConnection _connection;
        private string _host;

        public bool SecureSocketLayer { get; set; }

        /// <summary>Decides on the server certificate when SecureSocketLayer is set.</summary>
        public event RemoteCertificateValidationCallback UserDefinedServerCertValidationDelegate;

        public bool Bound { get; private set; }

        /// <summary>The constraints of searches given none.</summary>
        public LdapSearchConstraints Constraints { get; set; } = new LdapSearchConstraints();

        public LdapSearchConstraints SearchConstraints => Constraints;

        /// <summary>The server is reached on the first Bind.</summary>
        public void Connect(string host, int port)
        {
            _connection?.Dispose();
            _host = host;
            // Novell.Directory.Ldap's Connect opens the socket at once and throws an LdapException
            // when the host can't be reached. The System.DirectoryServices.Protocols connection
            // made here only keeps the address, so such a failure comes from the first Bind or
            // request instead.
            _connection = new Protocols.LdapConnection(new Protocols.LdapDirectoryIdentifier(host, port));
            _connection.SessionOptions.ProtocolVersion = 3;
            _connection.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            if (SecureSocketLayer && UserDefinedServerCertValidationDelegate != null)
            {
                try
                {
                    _connection.SessionOptions.VerifyServerCertificate = (connection, certificate) => Validate(certificate);
                }
                catch (PlatformNotSupportedException)
                {
                    // Where the protocol library takes no callback (Linux), OpenLDAP checks the
                    // certificate chain and host name itself and refuses a connection that fails.
                }
            }

            Bound = false;
        }

        /// <summary>A wrong password throws LdapException with ResultCode InvalidCredentials (49).</summary>
        public void Bind(string dn, string password)
        {
            var connection = GetConnection();
            try
            {
                if (string.IsNullOrEmpty(dn))
                {
                    connection.AuthType = Protocols.AuthType.Anonymous;
                    connection.Bind();
                }
                else
                {
                    connection.AuthType = Protocols.AuthType.Basic;
                    connection.Bind(new NetworkCredential(dn, password));
                }
            }
            catch (Exception e) when (e is Protocols.DirectoryException)
            {
                Bound = false;
                throw LdapException.From(e);
            }

            Bound = true;
        }

        public void Add(LdapEntry entry)
        {
            var attributes = entry.GetAttributeSet()
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => new Protocols.DirectoryAttribute(x.Key, x.SelectMany(a => a.Values).Cast<object>().ToArray()))
                .ToArray();
            Send(new Protocols.AddRequest(entry.Dn, attributes));
        }

        /// <summary>A null filter matches every entry; null constraints are the connection's Constraints.</summary>
        public ILdapSearchResults Search(string searchBase, int scope, string filter, string[] attributes, bool typesOnly, LdapSearchConstraints constraints)
        {
            var response = Search(new SearchOptions(searchBase, scope, filter, attributes, typesOnly, constraints), null);
            // Novell.Directory.Ldap's search results fetch entries from the server as they are
            // read. Here the whole response is received before Search returns.
            return new LdapSearchResults(GetItems(response), GetResponseControls(response));
        }

        /// <summary>Reads every page of pageSize entries (RFC 2696) and converts each entry.</summary>
        public IEnumerable<T> SearchUsingSimplePaging<T>(Func<LdapEntry, T> converter, SearchOptions options, int pageSize)
        {
            var result = new List<T>();
            var paging = new Protocols.PageResultRequestControl(pageSize);
            do
            {
                var response = Search(options, paging);
                result.AddRange(response.Entries.Cast<Protocols.SearchResultEntry>().Select(x => converter(ToEntry(x))));
                paging.Cookie = response.Controls.OfType<Protocols.PageResultResponseControl>().FirstOrDefault()?.Cookie ?? new byte[0];
            }
            while (paging.Cookie.Length > 0);

            return result;
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
            Bound = false;
        }

        private Protocols.SearchResponse Search(SearchOptions options, Protocols.DirectoryControl paging)
        {
            var constraints = options.SearchConstraints ?? Constraints;
            var request = new Protocols.SearchRequest(options.SearchBase, string.IsNullOrEmpty(options.Filter) ? "(objectClass=*)" : options.Filter,
                (Protocols.SearchScope)options.Scope, options.TargetAttributes)
            {
                TypesOnly = options.TypesOnly
            };
            foreach (var control in constraints.Controls)
            {
                request.Controls.Add(control.ToDirectoryControl());
            }

            if (paging != null)
            {
                request.Controls.Add(paging);
            }

            GetConnection().SessionOptions.ReferralChasing = constraints.ReferralFollowing
                ? Protocols.ReferralChasingOptions.All
                : Protocols.ReferralChasingOptions.None;
            return (Protocols.SearchResponse)Send(request);
        }

        private Protocols.DirectoryResponse Send(Protocols.DirectoryRequest request)
        {
            try
            {
                return GetConnection().SendRequest(request);
            }
            catch (Exception e) when (e is Protocols.DirectoryException)
            {
                throw LdapException.From(e);
            }
        }

        private Protocols.LdapConnection GetConnection()
        {
            return _connection ?? throw new LdapException("Not connected", 91);
        }

        private bool Validate(X509Certificate certificate)
        {
            using (var chain = new X509Chain())
            {
                var certificate2 = new X509Certificate2(certificate);
                var errors = SslPolicyErrors.None;
                if (!chain.Build(certificate2))
                {
                    errors |= SslPolicyErrors.RemoteCertificateChainErrors;
                }

                if (!certificate2.MatchesHostname(_host))
                {
                    errors |= SslPolicyErrors.RemoteCertificateNameMismatch;
                }

                return UserDefinedServerCertValidationDelegate(this, certificate2, chain, errors);
            }
        }

        private static IEnumerable<object> GetItems(Protocols.SearchResponse response)
        {
            return response.Entries.Cast<Protocols.SearchResultEntry>().Select(ToEntry).Cast<object>()
                .Concat(response.References.Cast<Protocols.SearchResultReference>().Select(x => string.Join(" ", x.Reference.Select(r => r.ToString()))));
        }

        private static LdapControl[] GetResponseControls(Protocols.SearchResponse response)
        {
            // Only virtual-list-view answers are handed back. Novell.Directory.Ldap's search
            // results give every response control the server sent.
            return response.Controls.OfType<Protocols.VlvResponseControl>()
                .Select(x => (LdapControl)new LdapVirtualListResponse(x.ContentCount))
                .ToArray();
        }

        private static LdapEntry ToEntry(Protocols.SearchResultEntry entry)
        {
            var attributes = new LdapAttributeSet();
            foreach (Protocols.DirectoryAttribute attribute in entry.Attributes.Values)
            {
                attributes.Add(new LdapAttribute(attribute.Name, attribute.GetValues(typeof(byte[])).Cast<byte[]>()));
            }

            return new LdapEntry(entry.DistinguishedName, attributes);
        }
    }
}
