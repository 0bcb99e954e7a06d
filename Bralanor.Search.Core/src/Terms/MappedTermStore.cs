/*
 * Builds and reads a term dictionary kept on disk as memory-mapped files. Build streams each word
 * into words.dat as a varint length followed by UTF-8 bytes. It stores offset+1 and the count per
 * id in two id-indexed arrays, then hashes every stored word into a linear-probing slot table, and
 * writes the meta file last. Open accepts a folder only when the meta header matches. Word lookups
 * hash and probe the slots, id lookups go through ids.idx, and prefix search binary-searches
 * sorted.idx when it exists and otherwise scans every id.
 */
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Indexes.Segments;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace Bralanor.Search.Core.Terms;

/// <summary>
/// Холодное mmap-хранилище словаря: слова + id->слово + open-addressing хэш-таблица.
/// Собирается один раз по готовому словарю, дальше лежит на диске и в RAM не входит.
///
/// hash slot (int64, little-endian):
///   пустой слот          = 0
///   [tag:24][idPlusOne:40]
///   - tag: младшие 24 бита UInt64 хэша
///   - idPlusOne: 1-based ID слова (0 зарезервирован для пустого слота)
///
/// words[id] = [words.dat offset:+1][0 — слово отсутствует]
/// counts[id] = int32 (счётчик использований)
/// sorted.idx = отсортированные по словарю id слов (int64[])
/// </summary>
internal sealed class MappedTermStore : IDisposable
{
    public const string WordsFile = "words.dat";
    public const string IdsFile = "ids.idx";
    public const string SlotsFile = "hash.slt";
    public const string CountsFile = "counts.cnt";
    public const string MetaFile = "terms.mmeta";
    public const string SortedFile = "sorted.idx";

    /// <summary>
    /// Each slot's low 40 bits hold id+1, so stored ids can reach 2^40-2; the upper 24 bits hold
    /// the tag.
    /// </summary>
    private const int IdBits = 40;
    private const long IdMask = (1L << IdBits) - 1;
    /// <summary>
    /// Keeps the top 24 bits of a slot, where the tag sits after being shifted left by IdBits.
    /// </summary>
    private const long TagMask = unchecked((long)0xFFFF_FF00_0000_0000UL);

    /// <summary>
    /// CapacityFor divides the word count by this and adds one, so three words get 3/0.75 = 4, plus
    /// 1, giving 5 slots. When len matches the number of inserted words, at least one slot stays
    /// empty, and the probe loops need that empty slot to stop.
    /// </summary>
    private const double LoadFactor = 0.75;

    // Сигнатура и версия формата метафайла.
    private const uint Magic = 0x4D54_5331;
    private const int Version = 2;

    private readonly MappedFile _words;
    private readonly MappedFile _ids;
    private readonly MappedFile _slots;
    private readonly MappedFile _counts;
    /// <summary>
    /// Null when sorted.idx is absent; PrefixMatch then falls back to a full scan.
    /// </summary>
    private readonly MappedFile? _sorted;

    public long Count { get; }          // сколько слов хранится
    public long MaxId { get; }          // максимальный id в ids.idx
    public long Capacity { get; }       // сколько слотов в хэш-таблице
    public long SourceLength { get; }   // длина словаря, по которому собирали

    private MappedTermStore(string folder, long count, long maxId, long capacity, long sourceLength)
    {
        Count = count;
        MaxId = maxId;
        Capacity = capacity;
        SourceLength = sourceLength;
        _words = new MappedFile(Path.Combine(folder, WordsFile));
        _ids = new MappedFile(Path.Combine(folder, IdsFile));
        _slots = new MappedFile(Path.Combine(folder, SlotsFile));
        _counts = new MappedFile(Path.Combine(folder, CountsFile));
        var sortedPath = Path.Combine(folder, SortedFile);
        _sorted = File.Exists(sortedPath) ? new MappedFile(sortedPath) : null;
    }

    public static bool Exists(string folder) => File.Exists(Path.Combine(folder, MetaFile));

    /// <summary>
    /// Returns null when the meta file is missing or its magic or version differ. The fields are
    /// read in the same order WriteMeta writes them.
    /// </summary>
    public static MappedTermStore? Open(string folder)
    {
        var metaPath = Path.Combine(folder, MetaFile);
        if (!File.Exists(metaPath))
            return null;

        using var meta = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(meta);
        if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Version)
            return null;

        var count = reader.ReadInt64();
        var maxId = reader.ReadInt64();
        var capacity = reader.ReadInt64();
        var sourceLength = reader.ReadInt64();
        return new MappedTermStore(folder, count, maxId, capacity, sourceLength);
    }

    /// <summary>ID слова или -1. Lock-free: slots открыта на чтение.</summary>
    public long TryGetId(ReadOnlySpan<byte> utf8)
    {
        var capacity = Capacity;
        // A store built from an empty dictionary has zero slots, so every lookup is a miss.
        if (capacity <= 0)
            return -1;

        var hash = CompactTermTable.Hash(utf8);
        // Не `% capacity`: стартовый слот — старшая половина произведения hash·capacity (Lemire).
        var start = (long)Math.BigMul(hash, (ulong)capacity, out _);
        // The low 24 bits of the hash are compared before the bytes, which skips most byte
        // comparisons on a collision.
        var tag = (long)hash & 0xFF_FFFFL;
        var slot = start;

        while (true)
        {
            var value = _slots.ReadInt64(slot * 8);
            // Build never removes slots and Insert fills the first empty slot from the start, so
            // an empty slot ends the probe chain and means the word is absent.
            if (value == 0)
                return -1;

            // A tag match alone is not enough because different words can share 24 hash bits, so
            // the stored bytes are compared too.
            if ((value & TagMask) == (tag << IdBits))
            {
                var id = (value & IdMask) - 1;
                if (GetWordSpan(id).SequenceEqual(utf8))
                    return id;
            }

            // Probing wraps from the last slot back to slot 0.
            if (++slot == capacity)
                slot = 0;
        }
    }

    /// <summary>Слово по ID или null, если id не занят.</summary>
    public string? GetWord(long id)
    {
        var word = GetWordSpan(id);
        if (word.IsEmpty)
            // Пустой span: либо слово "", либо id не занят — различаем по ids.idx.
            return WordOffsetPlusOne(id) != 0 ? string.Empty : null;

        return Encoding.UTF8.GetString(word);
    }

    public bool ContainsId(long id) => WordOffsetPlusOne(id) != 0;

    /// <summary>Счётчик использований слова. Вне диапазона 0, а не исключение.</summary>
    public int GetCount(long id)
    {
        if (id < 0 || id > MaxId)
            return 0;
        // counts.cnt holds one int32 per id from 0 to MaxId, so the byte position is id·4.
        return _counts.ReadInt32(id * 4);
    }

    public ReadOnlySpan<byte> GetWordSpan(long id)
    {
        var entry = WordOffsetPlusOne(id);
        if (entry == 0)
            return ReadOnlySpan<byte>.Empty;

        // Offsets are stored +1 so that 0 can mean an unused id. The entry points at a varint
        // length followed by the word bytes.
        var offset = entry - 1;
        var varintLength = ReadVarint(_words.From(offset), out var length);
        return _words.Slice(offset + varintLength, length);
    }

    private long WordOffsetPlusOne(long id)
    {
        if (id < 0 || id > MaxId)
            return 0;
        return _ids.ReadInt64(id * 8);
    }

    public long TryGetId(string word)
    {
        if (string.IsNullOrEmpty(word))
            return -1;

        // GetMaxByteCount is the worst case, (n+1)·3, so strings of up to 84 chars are encoded
        // into the stack buffer and longer ones into a heap array.
        if (Encoding.UTF8.GetMaxByteCount(word.Length) <= 256)
        {
            Span<byte> stack = stackalloc byte[256];
            var length = Encoding.UTF8.GetBytes(word.AsSpan(), stack);
            return TryGetId(stack[..length]);
        }
        return TryGetId(Encoding.UTF8.GetBytes(word));
    }

    /// <summary>Начинается ли слово с префикса. Сравнение только по UTF-8 байтам:
    /// слово не декодируется.</summary>
    public bool StartsWith(long id, ReadOnlySpan<byte> prefix)
    {
        var entry = WordOffsetPlusOne(id);
        if (entry == 0)
            return false;

        var offset = entry - 1;
        var length = ReadVarint(_words.From(offset), out var stored);
        // A stored word shorter than the prefix cannot match; otherwise only its first
        // prefix.Length bytes are compared.
        if (stored < prefix.Length)
            return false;

        return _words.Slice(offset + length, prefix.Length).SequenceEqual(prefix);
    }

    /// <summary>Все занятые id через ids.idx — не зависит от хэш-таблицы.</summary>
    public IEnumerable<long> GetIds()
    {
        // Costs one ids.idx read per id up to MaxId, whatever the number of stored words.
        for (long id = 0; id <= MaxId; id++)
            if (WordOffsetPlusOne(id) != 0)
                yield return id;
    }

    /// <summary>Расширение merge-запроса: id слов с данным байтовым префиксом.</summary>
    public IEnumerable<long> PrefixMatch(byte[] prefix)
    {
        // A null prefix is treated as empty and therefore matches every stored word.
        var pfx = prefix ?? Array.Empty<byte>();

        if (_sorted != null)
        {
            var n = _sorted.Length / 8;
            // The scan starts at the first word that is not less than the prefix and stops at the
            // first non-match. This assumes that sorted.idx is ordered consistently with the byte
            // comparison LowerBound uses, so that all matches form one contiguous run.
            var pos = LowerBound(pfx, n);
            while (pos < n)
            {
                var id = _sorted.ReadInt64(pos * 8);
                if (!HasPrefix(id, pfx))
                    break;
                yield return id;
                pos++;
            }
            yield break;
        }

        // Фоллбэк для баз без sorted.idx: перебираем все id по порядку.
        var maxId = MaxId;
        for (long id = 0; id <= maxId; id++)
        {
            if (HasPrefix(id, pfx))
                yield return id;
        }
    }

    private bool HasPrefix(long id, byte[] prefix)
    {
        var entry = WordOffsetPlusOne(id);
        if (entry == 0)
            return false;

        var offset = entry - 1;
        var length = ReadVarint(_words.From(offset), out var stored);
        if (stored < prefix.Length)
            return false;

        return _words.Slice(offset + length, prefix.Length)
            .SequenceEqual(prefix);
    }

    /// <summary>
    /// Binary search for the first position whose word compares not less than the prefix; for the
    /// words [a, ab, b] and the prefix "ab" it returns 1.
    /// </summary>
    private long LowerBound(byte[] prefix, long count)
    {
        var low = 0L;
        var high = count;
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            var id = _sorted!.ReadInt64(mid * 8);
            if (GetWordSpan(id).SequenceCompareTo(prefix) < 0)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// Сборка по потоку (id, utf8, count). Слова пишутся подряд в words.dat,
    /// смещения и счётчики — в ids.idx и counts.cnt по id, затем по ним
    /// заполняется хэш-таблица.
    /// </summary>
    public static unsafe void Build(
        string folder,
        IEnumerable<(long Id, byte[] Word, int Count)> terms,
        long len,
        long maxId,
        long sourceLength = 0,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);

        var wordsPath = Path.Combine(folder, WordsFile);
        var idsPath = Path.Combine(folder, IdsFile);
        var slotsPath = Path.Combine(folder, SlotsFile);
        var countsPath = Path.Combine(folder, CountsFile);

        // Sized from len, not from the number of terms actually enumerated.
        var capacity = CapacityFor(len);

        // Слова пишем потоком, смещения и счётчики — напрямую через mmap.
        // ids.idx и counts.cnt — два параллельных массива по id.
        var idsBytes = maxId < 0 ? 0 : (maxId + 1) * 8;
        var countsBytes = maxId < 0 ? 0 : (maxId + 1) * 4;

        using (var words = new FileStream(wordsPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var idsMap = Writable.Create(idsPath, idsBytes))
        using (var countsMap = Writable.Create(countsPath, countsBytes))
        {
            Span<byte> varint = stackalloc byte[10];
            var offset = 0L;
            foreach (var (id, word, frequency) in terms)
            {
                // Cancellation returns before the meta file is written.
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (id < 0 || id > maxId)
                    throw new ArgumentOutOfRangeException(nameof(terms), id, "Term id is out of range");

                // A null word is stored as length 0.
                var length = word?.Length ?? 0;
                var prefix = WriteVarint(varint, length);
                words.Write(varint[..prefix]);
                if (length > 0)
                    words.Write(word!, 0, length);

                // If the same id comes twice, the later offset wins and the earlier bytes stay in
                // words.dat without any reference to them.
                WriteLong(idsMap.Pointer, id, offset + 1);
                WriteInt(countsMap.Pointer, id, frequency);

                // A 3-byte word advances the offset by one varint byte plus 3, that is by 4.
                offset += prefix + length;
            }
        }

        // The second pass reads back the written files, so hashing uses exactly the stored bytes
        // and covers each id once, in id order.
        using var mappedWords = new MappedFile(wordsPath);
        using var mappedIds = new MappedFile(idsPath);
        // The new file is zero-filled, which is the empty-slot value.
        using var slots = Writable.Create(slotsPath, capacity * 8);
        var slotsPointer = slots.Pointer;

        for (long id = 0; id <= maxId; id++)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var entry = mappedIds.ReadInt64(id * 8);
            if (entry == 0)
                continue;

            var wordSpan = ReadWordSpan(mappedWords, entry - 1);
            Insert(slotsPointer, capacity, CompactTermTable.Hash(wordSpan), id);
        }

        if (cancellationToken.IsCancellationRequested)
            return;

        // The meta is written only after all data files, through a temp file and a move.
        WriteMeta(Path.Combine(folder, MetaFile), len, maxId, capacity, sourceLength);
    }

    /// <summary>Собрать хранилище из живого словаря, а затем отсортированный индекс
    /// для префиксного поиска.</summary>
    public static void BuildFrom(
        string folder,
        CompactTermTable table,
        long sourceLength = 0,
        CancellationToken cancellationToken = default)
    {
        // The old sorted index is removed before rebuilding, so it never pairs with new data
        // files. If it is not rebuilt (cancellation, empty or too large dictionary), PrefixMatch
        // uses the scan.
        var sortedPath = Path.Combine(folder, SortedFile);
        if (File.Exists(sortedPath))
            File.Delete(sortedPath);

        Build(folder, Enumerate(table), table.WordCount, table.MaxId, sourceLength, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
            return;

        BuildSortedIndex(folder, table, cancellationToken);
    }

    /// <summary>Пишет sorted.idx — id слов, упорядоченные по словам, — через временный
    /// файл. Пустой или слишком большой словарь пропускается.</summary>
    private static void BuildSortedIndex(
        string folder,
        CompactTermTable table,
        CancellationToken cancellationToken)
    {
        if (table.WordCount == 0 || table.WordCount > MaxSortableTerms)
            return;

        // The size check above keeps WordCount within int range for this cast.
        var ids = new List<long>((int)table.WordCount);
        foreach (var id in table.GetIds(-1))
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            ids.Add(id);
        }

        var sorted = ids.ToArray();
        if (cancellationToken.IsCancellationRequested)
            return;
        Array.Sort(sorted, (a, b) => table.CompareWords(a, b));
        if (cancellationToken.IsCancellationRequested)
            return;

        var path = Path.Combine(folder, SortedFile);
        // The index is written to a temp file and moved into place, so sorted.idx exists only in
        // complete form.
        var temp = path + ".tmp";

        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var writer = new BinaryWriter(stream))
        {
            foreach (var id in sorted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // On cancellation the temp file is deleted and no sorted.idx is produced.
                    writer.Flush();
                    stream.Flush(true);
                    try { File.Delete(temp); } catch { }
                    return;
                }
                writer.Write(id);
            }
            writer.Flush();
            stream.Flush(true);
        }

        File.Move(temp, path, true);
    }

    private static IEnumerable<(long Id, byte[] Word, int Count)> Enumerate(CompactTermTable table)
    {
        foreach (var id in table.GetIds())
        {
            var word = table.GetWord(id);
            // A null or empty word becomes an empty byte array, which Build stores as length 0.
            var utf8 = string.IsNullOrEmpty(word) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(word);
            yield return (id, utf8, table.GetCount(id));
        }
    }

    /// <summary>Порог на десятки гигабайт: Array.Sort упрётся в RAM.</summary>
    private const long MaxSortableTerms = 1_000_000_000L;

    private static long CapacityFor(long count) =>
        count <= 0 ? 0 : (long)Math.Ceiling(count / LoadFactor) + 1;

    /// <summary>
    /// Uses the same start slot and tag as TryGetId and takes the first empty slot after it. If two
    /// ids share a word, the one inserted first sits earlier on the probe path and is the one
    /// TryGetId returns.
    /// </summary>
    private static unsafe void Insert(byte* slots, long capacity, ulong hash, long id)
    {
        var setStart = (long)Math.BigMul(hash, (ulong)capacity, out _);
        var setTag = ((long)hash & 0xFF_FFFFL) << IdBits;
        var setSlot = setStart;
        // The slot value stores id+1, so id 0 does not collide with the empty value 0.
        var setValue = setTag | (id + 1);

        while (ReadLong(slots, setSlot) != 0)
        {
            if (++setSlot == capacity)
                setSlot = 0;
        }
        WriteLong(slots, setSlot, setValue);
    }

    private static ReadOnlySpan<byte> ReadWordSpan(MappedFile words, long offset)
    {
        var varintLength = ReadVarint(words.From(offset), out var length);
        return words.Slice(offset + varintLength, length);
    }

    /// <summary>
    /// Reads little-endian 7-bit groups, continuing while the high bit is set, and returns the
    /// number of bytes consumed; the bytes 0xAC 0x02 give 0x2C + (2&lt;&lt;7) = 300 and return 2.
    /// </summary>
    private static int ReadVarint(ReadOnlySpan<byte> data, out int value)
    {
        value = 0;
        var index = 0;
        var shift = 0;
        byte current;
        do
        {
            current = data[index++];
            value |= (current & 0x7F) << shift;
            shift += 7;
        }
        while ((current & 0x80) != 0);
        return index;
    }

    /// <summary>
    /// Writes low 7-bit groups first, setting the high bit on all but the last byte; 300 becomes
    /// 0xAC 0x02. An int needs at most 5 bytes, which fits Build's 10-byte buffer.
    /// </summary>
    private static int WriteVarint(Span<byte> buffer, int value)
    {
        var index = 0;
        var rest = (uint)value;
        while (rest >= 0x80)
        {
            buffer[index++] = (byte)(rest | 0x80);
            rest >>= 7;
        }
        buffer[index++] = (byte)rest;
        return index;
    }

    private static unsafe long ReadLong(byte* at, long index)
        => BinaryPrimitives.ReadInt64LittleEndian(new ReadOnlySpan<byte>(at + index * 8, 8));

    private static unsafe void WriteLong(byte* at, long index, long value)
        => BinaryPrimitives.WriteInt64LittleEndian(new Span<byte>(at + index * 8, 8), value);

    private static unsafe void WriteInt(byte* at, long index, int value)
        => BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(at + index * 4, 4), value);

    /// <summary>
    /// Writes the fields in the order Open reads them, then moves the temp file over the target
    /// path.
    /// </summary>
    private static void WriteMeta(string path, long count, long maxId, long capacity, long sourceLength)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(count);
            writer.Write(maxId);
            writer.Write(capacity);
            writer.Write(sourceLength);
            writer.Flush();
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }

    public void Dispose()
    {
        _words?.Dispose();
        _ids?.Dispose();
        _slots?.Dispose();
        _counts?.Dispose();
        _sorted?.Dispose();
    }

    /// <summary>
    /// A read-write mapping of a freshly created file, exposing a raw pointer for the unsafe writes
    /// in Build.
    /// </summary>
    private sealed class Writable : IDisposable
    {
        private readonly System.IO.MemoryMappedFiles.MemoryMappedFile _map;
        private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor _view;
        public readonly unsafe byte* Pointer;

        private unsafe Writable(
            System.IO.MemoryMappedFiles.MemoryMappedFile map,
            System.IO.MemoryMappedFiles.MemoryMappedViewAccessor view,
            byte* pointer)
        {
            _map = map;
            _view = view;
            Pointer = pointer;
        }

        public static unsafe Writable Create(string path, long length)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                stream.SetLength(Math.Max(length, 1));

            var map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
                path,
                FileMode.Open,
                null,
                Math.Max(length, 1),
                System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);
            var view = map.CreateViewAccessor(0, Math.Max(length, 1), System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);

            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            // The acquired pointer points at the view's aligned start, and PointerOffset moves it
            // to the requested offset 0 of the file.
            return new Writable(map, view, pointer + view.PointerOffset);
        }

        public void Dispose()
        {
            // The pointer is released first, and the view is flushed so that the writes reach the
            // file before the mapping closes.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _view.Flush();
            _view.Dispose();
            _map.Dispose();
        }
    }
}
