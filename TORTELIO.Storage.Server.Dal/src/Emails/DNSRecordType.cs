/*
 * DNS record types: MX = 1 and TXT = 2.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public enum DNSRecordType
    {
        None = 0,
        
        MX = 1,

        TXT = 2,
    }
}
