/*
 * Parses an inclusive address range from either a dash-separated pair or a prefix form, and tests
 * addresses against it. Both forms are stored as two equal-length byte arrays, and membership is a
 * byte-by-byte comparison with each end. IPv4 and IPv6 ranges both work, but an address never
 * matches a range of the other family.
 */
using System;
using System.Net;

namespace TORTELIO.Storage.Server.Common.Utilities
{
    /// <summary>
    /// A range of IP addresses written "10.0.0.1-10.0.0.9" or "10.0.0.0/24".
    /// </summary>
    public sealed class IpRange
    {
        private readonly byte[] _from;
        private readonly byte[] _to;

        private IpRange(byte[] from, byte[] to)
        {
            _from = from;
            _to = to;
        }

        public static bool TryParse(string value, out IpRange range)
        {
            range = null;
            var parts = value?.Split('-');
            if (parts?.Length == 2)
            {
                if (!IPAddress.TryParse(parts[0].Trim(), out var first) || !IPAddress.TryParse(parts[1].Trim(), out var last))
                    return false;
                var from = first.GetAddressBytes();
                var to = last.GetAddressBytes();
                // Ends of different families, or a pair given in reverse order, are rejected, so
                // _from never exceeds _to.
                if (from.Length != to.Length || Compare(from, to) > 0)
                    return false;
                range = new IpRange(from, to);
                return true;
            }

            parts = value?.Split('/');
            if (parts?.Length != 2 || !IPAddress.TryParse(parts[0].Trim(), out var address) || !int.TryParse(parts[1], out var bits))
                return false;
            var low = address.GetAddressBytes();
            if (bits < 0 || bits > low.Length * 8)
                return false;
            var high = (byte[])low.Clone();
            for (var i = 0; i < low.Length; i++)
            {
                var keep = Math.Clamp(bits - i * 8, 0, 8);
                var mask = (byte)(0xFF << (8 - keep));
                low[i] &= mask;
                high[i] |= (byte)~mask;
            }
            range = new IpRange(low, high);
            return true;
        }

        public bool InRange(IPAddress address)
        {
            var bytes = address?.GetAddressBytes();
            // A null address, or one whose byte length differs from the range's, is never in
            // range.
            return bytes != null && bytes.Length == _from.Length && Compare(bytes, _from) >= 0 && Compare(bytes, _to) <= 0;
        }

        private static int Compare(byte[] a, byte[] b)
        {
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            }
            return 0;
        }
    }
}
