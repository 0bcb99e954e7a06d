// Stand-in for Novell.Directory.Ldap: an LDAP error with its result code.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapException : Exception
    {
        public const int InvalidCredentials = 49;

        public LdapException(string message, int resultCode, Exception innerException = null)
            : base(message, innerException)
        {
            ResultCode = resultCode;
        }

        public int ResultCode { get; }

        /// <summary>
        /// The error of the protocol library, its message starting with the result code in words
        /// ("Unavailable Critical Extension: ..."); a referral is an LdapReferralException.
        /// </summary>
        internal static LdapException From(Exception exception)
        {
            switch (exception)
            {
                case Protocols.DirectoryOperationException operation when operation.Response != null:
                    var code = operation.Response.ResultCode;
                    var message = Regex.Replace(code.ToString(), "(?<=[a-z])(?=[A-Z])", " ") + ": " + (operation.Response.ErrorMessage ?? operation.Message);
                    return code == Protocols.ResultCode.Referral
                        ? new LdapReferralException(message + " " + string.Join(" ", operation.Response.Referral?.Select(x => x.ToString()) ?? Array.Empty<string>()), exception)
                        : new LdapException(message, (int)code, exception);
                case Protocols.LdapException ldap:
                    return new LdapException(ldap.Message + (string.IsNullOrEmpty(ldap.ServerErrorMessage) ? "" : ": " + ldap.ServerErrorMessage), ldap.ErrorCode, exception);
                default:
                    return new LdapException(exception.Message, 80, exception);
            }
        }
    }

    /// <summary>
    /// Unlike Novell's class, this stub has no GetReferrals(). From puts the referral URLs only
    /// into the message text.
    /// </summary>
    public class LdapReferralException : LdapException
    {
        public const int Referral = 10;

        public LdapReferralException(string message, Exception innerException = null)
            : base(message, Referral, innerException)
        {
        }
    }
}
