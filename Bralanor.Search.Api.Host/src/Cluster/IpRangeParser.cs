/*
 * Turns a text range into a list of dotted IPv4 host strings, capped by a limit the caller passes
 * in. TryExpand first reduces every accepted form to an inclusive pair of 32-bit values, first and
 * last, using TryParse to turn each address into a uint. It then checks their order and the host
 * count, and only after that builds the list, so a range that is too large is rejected before any
 * allocation. Failures return false with a short reason in error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>
    /// Expands an IPv4 discovery range into host addresses: a single address "10.0.0.5", a CIDR
    /// block "10.0.0.0/24" (without its network and broadcast addresses when it has more than
    /// two), or an inclusive span "10.0.0.5-10.0.0.20" or "10.0.0.5-20".
    /// </summary>
    public static class IpRangeParser
    {
        /// <summary>
        /// Returns true with every host of the range in ascending order, or false with addresses
        /// empty and error set. The host count is compared with limit before the list is built, so
        /// a zero or negative limit rejects every range.
        /// </summary>
        public static bool TryExpand(string range, int limit, out List<string> addresses, out string error)
        {
            addresses = new List<string>();
            error = null;
            if (string.IsNullOrWhiteSpace(range))
            {
                error = "the range is empty";
                return false;
            }

            uint first;
            uint last;
            range = range.Trim();
            var slash = range.IndexOf('/');
            var dash = range.IndexOf('-');
            if (slash > 0)
            {
                if (!TryParse(range[..slash], out var network) || !int.TryParse(range[(slash + 1)..], out var prefix) || prefix < 0 || prefix > 32)
                {
                    error = "not an IPv4 CIDR block";
                    return false;
                }
                var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
                first = network & mask;
                last = first | ~mask;
                if (prefix < 31)
                {
                    first++;
                    last--;
                }
            }
            else if (dash > 0)
            {
                var to = range[(dash + 1)..];
                if (!TryParse(range[..dash], out first))
                {
                    error = "not an IPv4 address range";
                    return false;
                }
                if (byte.TryParse(to, out var lastOctet))
                {
                    last = (first & 0xFFFFFF00u) | lastOctet;
                }
                else if (!TryParse(to, out last))
                {
                    error = "not an IPv4 address range";
                    return false;
                }
            }
            else if (TryParse(range, out first))
            {
                last = first;
            }
            else
            {
                error = "not an IPv4 address";
                return false;
            }

            if (last < first)
            {
                error = "the range ends before it starts";
                return false;
            }
            // The count is computed in long so that a /0 span of 4294967296 addresses cannot wrap
            // around to a small number.
            if ((long)last - first + 1 > limit)
            {
                error = $"the range holds {(long)last - first + 1} hosts, more than the {Math.Max(0, limit)} left to scan";
                return false;
            }

            for (var value = (long)first; value <= last; value++)
            {
                // On little-endian hardware GetBytes puts the lowest octet first; reversing puts
                // the first octet first, the order the IPAddress constructor reads.
                var bytes = BitConverter.GetBytes((uint)value);
                Array.Reverse(bytes);
                addresses.Add(new IPAddress(bytes).ToString());
            }
            return true;
        }

        private static bool TryParse(string text, out uint value)
        {
            value = 0;
            if (!IPAddress.TryParse(text.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            var bytes = address.GetAddressBytes();
            value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            return true;
        }
    }
}
