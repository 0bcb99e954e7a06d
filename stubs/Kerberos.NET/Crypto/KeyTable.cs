// Plain stand-in for Kerberos.NET: a keytab file, read whole; its keys are not used, since the
// stand-in validates no ticket.
using System.IO;

namespace Kerberos.NET.Crypto
{
    public class KeyTable
    {
        public KeyTable(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                Length = buffer.Length;
            }
        }

        internal long Length { get; }
    }
}
