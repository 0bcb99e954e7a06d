/*
 * Authenticates users against Active Directory at the configured endpoint, lists its user
 * accounts, and turns directory entries into Contact objects. Auth first checks the password
 * through a domain PrincipalContext. It then looks the account up by user principal name, binding
 * with the service credentials from Settings. GetAllUsers runs a search for every object of class
 * user under the same credentials. Both methods map results through MapToContact, and Auth escapes
 * the login with EscapeFilterValue before placing it in the filter.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Text;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Services.LDap;
using Novell.Directory.Ldap;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    public class ActiveDirectoryProvider : LdapBaseProvider
    {
        public ActiveDirectoryProvider(LdapSettings settings) : base(settings)
        {
        }


        /// <summary>
        /// Returns null when the credentials fail. It also returns null when they pass but no entry
        /// has a userprincipalname equal to the given string, so a login accepted in another form
        /// still yields null.
        /// </summary>
        public override Contact Auth(string user, string password)
        {
            
            using (var context = new PrincipalContext(ContextType.Domain, Settings.EndPoint))
            {
                if (context.ValidateCredentials(user, password))
                {
                    // The lookup binds with the service account from Settings rather than the
                    // user's own password, which has already been checked above.
                    using (var entry = new DirectoryEntry($"LDAP://{Settings.EndPoint}", Settings.User, Settings.Password))
                    {
                        var searcher = new DirectorySearcher(entry);
                        // The login is escaped so that characters such as * or ) in it are matched
                        // literally instead of widening or closing the filter.
                        searcher.Filter = $"(&(objectClass=user)(userprincipalname={EscapeFilterValue(user)}))";
                        using (var searcher1 = searcher)
                        {
                            var result = searcher1.FindOne();
                            if (result != null)
                            {
                                return MapToContact(result.GetDirectoryEntry());
                            }
                        }
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Builds one Contact per directory object of class user. Returns an empty list, not null,
        /// when nothing matches.
        /// </summary>
        public override List<Contact> GetAllUsers()
        {
            var result = new List<Contact>();
            using (var entry = new DirectoryEntry($"LDAP://{Settings.EndPoint}", Settings.User, Settings.Password))
            {
                var searcher = new DirectorySearcher(entry);
                searcher.Filter = $"(objectClass=user)";
                using (var searcher1 = searcher)
                {
                    searcher1.PageSize = 2;
                    searcher1.FindOne();
                    using (var results = searcher1.FindAll())
                    if (results.Count > 0)
                    {
                        foreach (SearchResult srResults in results)
                        {
                            result.Add(MapToContact(srResults.GetDirectoryEntry()));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters (RFC 4515) as a backslash
        /// plus two hex digits. For example, a*b(c) becomes a\2ab\28c\29. Null or empty input comes
        /// back unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    // The backslash is escaped too; otherwise an escape sequence already present
                    // in the input would pass through and be read by the server.
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(ch); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads attributes by their lower-case LDAP names, and an absent attribute leaves its
        /// field null. Login and ExternalId are both filled from the user principal name.
        /// </summary>
        private Contact MapToContact(DirectoryEntry directoryEntry)
        {
                return new Contact
                {
                    FirstName = directoryEntry.Properties["givenname"]?.Value?.ToString(),
                    Surname = directoryEntry.Properties["sn"]?.Value?.ToString(),
                    FullName = directoryEntry.Properties["displayname"]?.Value?.ToString(),
                    Email = directoryEntry.Properties["mail"]?.Value?.ToString(),
                    PhoneNumber = directoryEntry.Properties["telephonenumber"]?.Value?.ToString(),
                    Login = directoryEntry.Properties["userprincipalname"]?.Value?.ToString(),
                    ExternalId = directoryEntry.Properties["userprincipalname"]?.Value?.ToString(),
                };

        }
    }
}
