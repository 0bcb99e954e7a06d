using System.Runtime.InteropServices;

namespace Bralanor.Search.Core.FileDataBases
{
    internal static class UnsafeMappingHelper
    {
        /// <summary>
        /// The bytes read as longs in machine byte order; a trailing part of a long is dropped.
        /// </summary>
        public static long[] MapLong(byte[] bytes)
        {
            return MemoryMarshal.Cast<byte, long>(bytes.AsSpan()).ToArray();
        }
    }
}
