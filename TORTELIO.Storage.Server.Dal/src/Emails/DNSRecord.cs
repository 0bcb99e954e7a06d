/*
 * DNS record kinds, implicitly numbered MX = 1, SPF = 2, DKIM = 3.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public enum DNSRecord
    {
        None = 0,

        MX,
        SPF,
        DKIM,
    }
}
