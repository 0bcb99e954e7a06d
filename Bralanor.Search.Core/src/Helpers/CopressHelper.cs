/*
 * Compresses and decompresses UTF-8 text with GZip, using in-memory streams, and provides two
 * manual stream-copy loops that move the data between streams. Zip returns raw gzip bytes.
 * DecompressZipStr expects those bytes as Base64 text, so callers must Base64-encode Zip's output
 * before passing it back. Unzip takes the raw bytes directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Bralanor.Search.Core.Helpers;

internal static class CopressHelper
{

    /// <summary>
    /// Reads up to 11000 bytes at a time until Read returns 0. Each chunk is copied into an array
    /// sized exactly to the count read before it is written.
    /// </summary>
    public static void Copy(this Stream from, Stream to)
    {
        int bufferSize = 11000;
        int len = 0;
        byte[] buffer = new byte[bufferSize];
        while ((len = from.Read(buffer, 0, buffer.Length)) > 0)
        {
            byte[] temp = new byte[len];
            Array.Copy(buffer, 0, temp, 0, len);
            to.Write(temp, 0, temp.Length);
        }
    }

    /// <summary>
    /// Writes only the cnt bytes returned by each Read, so a short final read of, say, 100 bytes
    /// writes 100 bytes and not the whole 4096-byte buffer.
    /// </summary>
    public static void CopyTo(Stream src, Stream dest)
    {
        var bytes = new byte[4096];

        int cnt;

        while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            dest.Write(bytes, 0, cnt);
    }

    public static byte[] Zip(string str)
    {
        using (var mso = new MemoryStream(Encoding.UTF8.GetBytes(str)))
        {
            using (var msi = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because disposal writes the gzip
                // trailer into msi. ToArray still works on a MemoryStream that has been closed.
                using (var gs = new GZipStream(msi, CompressionMode.Compress))
                    CopyTo(mso, gs);
                return msi.ToArray();
            }
        }
    }

    /// <summary>
    /// The input must be Base64 text. Otherwise Convert.FromBase64String throws a FormatException
    /// before any decompression happens.
    /// </summary>
    public static string DecompressZipStr(string line)
    {
        using (var msi = new MemoryStream(Convert.FromBase64String(line)))
        {
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    Copy(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
    }

    public static string Unzip(byte[] bytes)
    {
        try
        {
            using (var compressStream = new MemoryStream(bytes))
            {
                using (var resultStream = new MemoryStream())
                {
                    using (var zipStream = new GZipStream(compressStream, CompressionMode.Decompress))
                    {
                        zipStream.CopyTo(resultStream);
                    }
                    return Encoding.UTF8.GetString(resultStream.ToArray());
                }
            }
        }
        catch (Exception)
        {
            // A bare throw rethrows the exception with its original stack trace, so callers see
            // the GZip or decoding error unchanged.
            throw;
        }
    }
}

internal class MyClass
{
    public long Id;
    public string Zip;
}
