/*
 * Holds a row's id, start offset and size, and packs them into 24-byte records of three 64-bit
 * fields in machine byte order. It also unpacks such records, plain 64-bit arrays and
 * separator-delimited decimal text. A row can chain other rows as collisions.
 */
using Bralanor.Search.Core.Documents;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.FileDataBases.Entities;

public sealed class FileRowInfo
{
    public long id, start;

    public int size;
    public List<FileRowInfo> Collisions;
    /// <summary>
    /// Locks on the row itself, so concurrent callers create the list only once and add to it one
    /// at a time.
    /// </summary>
    public void AddCollision(FileRowInfo item)
    {
        lock (this)
        {
            if (Collisions == null)
            {
                Collisions = new List<FileRowInfo>();
            }
            Collisions.Add(item);
        }
    }

    /// <summary>
    /// The record layout is id at offset 0, start at 8, and size widened to a long at 16.
    /// </summary>
    public unsafe byte[] SerializeBytes()
    {
        byte[] result = new byte[8 + 8 + 8];
        byte[] idarr = new byte[8],
            startarr = new byte[8],
            sizearr = new byte[8];

        fixed (byte* ptr = idarr)
            *((long*)ptr) = id;

        startarr = new byte[8];
        fixed (byte* ptr = startarr)
            *((long*)ptr) = start;

        sizearr = new byte[8];
        fixed (byte* ptr = sizearr)
            *((long*)ptr) = size;

        int j = 0;

        for (int i = 0; i < 8; i++)
        {
            result[j] = idarr[i];
            j++;
        }

        for (int i = 0; i < 8; i++)
        {
            result[j] = startarr[i];
            j++;
        }

        for (int i = 0; i < 8; i++)
        {
            result[j] = sizearr[i];
            j++;
        }

        return result;
    }

    /// <summary>
    /// Reads size consecutive 24-byte records, so value needs at least size times 24 bytes; the
    /// size field is read as a long and cut to int.
    /// </summary>
    public static unsafe FileRowInfo[] DeserializeUnsafe(byte[] value, int size)
    {
        FileRowInfo[] result = new FileRowInfo[size];
        Parallel.For(0, size, (i) =>
        {
            result[i] = new FileRowInfo();
        });
        int b = 0;
        int count = 0;
        while (size > count)
        {
            var row = result[count];
            fixed (byte* ptr = &value[b])
                row.id = *((long*)ptr);

            fixed (byte* ptr = &value[b + 8])
                row.start = *((long*)ptr);

            fixed (byte* ptr = &value[b + 16])
                row.size = (int)*((long*)ptr);

            count++;
            b += 24;
        }

        return result;
    }

    /// <summary>
    /// Trailing bytes beyond a multiple of 8 are ignored, so 20 bytes give two values.
    /// </summary>
    public static unsafe long[] DeserializeUnsafe(byte[] value)
    {
        int length = value.Length / 8;
        long[] result = new long[length];


        int b = 0;
        int count = 0;
        while (length > count)
        {
            fixed (byte* ptr = &value[b])
                result[count] = *((long*)ptr);
            count++;
            b += 8;
        }

        return result;
    }

    /// <summary>
    /// size must be at least value.Length divided by 8, and value.Length must be a multiple of 8
    /// for the last read to fit.
    /// </summary>
    public static long[] DeserializeLong(byte[] value, int size)
    {
        long[] result = new long[size];
        int k = 0;
        for (int i = 0; i < value.Length; i += 8)
        {
            result[k] = BitConverter.ToInt64(value, i);
            k++;
        }
        return result;
    }

    public static long[] Split(string val, int size)
    {
        int cnt = val.Length;
        long[] result = new long[size];
        long bef = 0;
        bool hasnum = false;
        int arri = 0;

        for (int i = 0; i < cnt; i++)
        {
            char smb = val[i];
            // Each separator stores the current number, so adjacent separators yield a 0 entry:
            // "12;;5" gives 12, 0, 5.
            if (smb == ';' || smb == ' ')
            {
                result[arri] = bef;
                arri++;
                hasnum = false;
                bef = 0;
                continue;
            }
            // Subtracting 48, the code of '0', gives the digit's value, which is appended to the
            // number.
            bef = bef * 10 + (smb - 48);
            hasnum = true;
        }

        // Stores a last number that has no trailing separator; a trailing separator adds no
        // further entry.
        if (hasnum)
            result[arri] = bef;
        return result;
    }
}
