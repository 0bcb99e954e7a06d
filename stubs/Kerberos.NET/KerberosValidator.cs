// Plain stand-in for Kerberos.NET: holds the keytab a ticket would be decrypted with.
using Kerberos.NET.Crypto;

namespace Kerberos.NET
{
    public class KerberosValidator
    {
        public KerberosValidator(KeyTable keyTable, object logger, object ticketCache)
        {
            KeyTable = keyTable;
        }

        public ValidationActions ValidateAfterDecrypt { get; set; }

        internal KeyTable KeyTable { get; }
    }
}
