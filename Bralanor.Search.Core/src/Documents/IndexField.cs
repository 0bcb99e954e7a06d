using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Documents
{
    /// <summary>
    /// Поле документа
    /// </summary>
    public sealed class IndexField
    {
        /// <summary>
        /// Above this number of terms the field is scanned instead of caching the lookup map
        /// </summary>
        internal static int ItemsCacheThreshold = 10000;

        /// <summary>
        /// At most one of _termArray and _compactTerms holds the terms, and each write of one
        /// clears the other. Readers copy the field into a local once, so the null check and the
        /// use see the same array.
        /// </summary>
        private volatile IndexFieldTerm[] _termArray;

        /// <summary>
        /// Compact form of a field term: keeps the term id, start offset and length without a managed object
        /// per indexed word; the position is the index of the entry in the array.
        /// </summary>
        private readonly struct CompactFieldTerm
        {
            /// <summary>
            /// Holds only terms whose position equals their array index, whose id is in
            /// 0..uint.MaxValue and whose length fits a ushort. Anything else stays in
            /// IndexFieldTerm objects.
            /// </summary>
            public readonly uint TermId;
            public readonly int StartIndex;
            public readonly ushort Length;

            public CompactFieldTerm(uint termId, int startIndex, ushort length)
            {
                TermId = termId;
                StartIndex = startIndex;
                Length = length;
            }
        }

        private volatile CompactFieldTerm[] _compactTerms;
        /// <summary>
        /// Terms of the field grouped by their identifier
        /// </summary>
        private Dictionary<long, List<IndexFieldTerm>> _items;
        /// <summary>
        /// The contents of a field
        /// </summary>
        internal string _value;
        internal List<MatchWordToken> Tokens;

        internal byte[] _bytes;
        internal string _name;

        /// <summary>
        /// Access to the field's index terms regardless of how they are stored.
        /// </summary>
        internal IndexFieldTerm[] _terms
        {
            get
            {
                var array = _termArray;
                if (array != null)
                {
                    return array;
                }

                var compact = _compactTerms;
                // The compact form yields a freshly built array on every read, so changes to the
                // returned objects are not kept.
                return compact != null ? Materialize(compact) : null;
            }
            set
            {
                // Assigning makes the full array the only storage and drops the cached map, which
                // would refer to the old terms.
                _termArray = value;
                _compactTerms = null;
                _items = null;
            }
        }

        private bool IsCompact => _termArray == null && _compactTerms != null;

        /// <summary>
        /// Total number of term entries for this field.
        /// </summary>
        internal int TermCount => _termArray?.Length ?? _compactTerms?.Length ?? 0;

        /// <summary>
        /// Copies the termId of every (possibly null, pruned) term entry into <paramref name="destination"/>,
        /// avoiding materializing one IndexFieldTerm object per term. Returns the number of entries copied.
        /// </summary>
        internal int CopyTermIds(Span<long> destination)
        {
            // Pending raw bytes are converted first so the copy reflects the loaded terms.
            if (_bytes != null)
            {
                // if the field data exists, but has not been converted
                _bytes.DeserializeFieldFromBytes(this);
            }
            var array = _termArray;
            if (array != null)
            {
                var count = 0;
                foreach (var term in array)
                {
                    // Null entries are skipped and not counted, so the result can be less than the
                    // array length.
                    if (term == null)
                    {
                        continue;
                    }
                    if (count == destination.Length)
                    {
                        break;
                    }
                    destination[count++] = term._termId;
                }
                return count;
            }
            var compact = _compactTerms;
            if (compact == null)
            {
                return 0;
            }
            // Copies at most destination.Length ids: 5 compact terms into a span of 3 copies 3 and
            // returns 3.
            var n = Math.Min(compact.Length, destination.Length);
            for (var i = 0; i < n; i++)
            {
                destination[i] = compact[i].TermId;
            }
            return n;
        }

        /// <summary>
        /// Loads serialized 20-byte term entries into the compact storage, falling back to full term objects
        /// when an entry does not fit the compact form.
        /// </summary>
        internal void LoadSerializedTerms(byte[] bytes, int offset, int count)
        {
            var compact = new CompactFieldTerm[count];
            var min = long.MaxValue;
            var max = long.MinValue;
            var isCompact = true;
            for (var i = 0; i < count; i++)
            {
                // Each entry is 20 little-endian bytes: 8 for the term id, then 4 each for
                // position, start offset and length. Entry i starts at offset + i * 20.
                var span = bytes.AsSpan(offset + i * 20, 20);
                var termId = BinaryPrimitives.ReadInt64LittleEndian(span);
                var position = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(8));
                var startIndex = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(12));
                var length = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(16));
                // A single entry that breaks the compact rules sends the whole field to the full
                // form, for example position 5 stored at index 3.
                if (position != i || termId < 0 || termId > uint.MaxValue || length < 0 || length > ushort.MaxValue)
                {
                    isCompact = false;
                    break;
                }
                compact[i] = new CompactFieldTerm((uint)termId, startIndex, (ushort)length);
                if (termId < min)
                {
                    min = termId;
                }
                if (termId > max)
                {
                    max = termId;
                }
            }
            if (isCompact)
            {
                _minTermId = min;
                _maxTermId = max;
                // The cached map would belong to earlier terms, so it is dropped.
                _items = null;
                _compactTerms = compact;
                _termArray = null;
                return;
            }
            // Fallback: every entry becomes an IndexFieldTerm object with its stored position.
            var terms = new IndexFieldTerm[count];
            for (var i = 0; i < count; i++)
            {
                var span = bytes.AsSpan(offset + i * 20, 20);
                terms[i] = new IndexFieldTerm
                {
                    _termId = BinaryPrimitives.ReadInt64LittleEndian(span),
                    _position = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(8)),
                    _startIndex = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(12)),
                    _length = (ushort)BinaryPrimitives.ReadInt32LittleEndian(span.Slice(16))
                };
            }
            // Goes through the _terms setter, which also clears the compact form and the cached
            // map.
            _terms = terms;
        }

        /// <summary>
        /// Decides whether a lookup scans the term storage directly instead of using the cached _items map:
        /// always for the compact form and for more than <see cref="ItemsCacheThreshold"/> terms.
        /// </summary>
        private bool UseScan(out CompactFieldTerm[] compact, out IndexFieldTerm[] terms)
        {
            // Pending raw bytes are converted before the storage is inspected.
            if (_bytes != null)
            {
                _bytes.DeserializeFieldFromBytes(this);
            }
            compact = null;
            terms = null;
            // A cached map always takes precedence over scanning.
            if (_items != null)
            {
                return false;
            }
            var array = _termArray;
            if (array == null)
            {
                compact = _compactTerms;
                // Compact storage is always scanned, even when it is empty.
                return compact != null;
            }
            if (array.Length > ItemsCacheThreshold)
            {
                terms = array;
                return true;
            }
            // Full arrays up to the threshold use the cached map; both out parameters stay null
            // here.
            return false;
        }

        private static Dictionary<long, List<IndexFieldTerm>> Scan(CompactFieldTerm[] compact, IndexFieldTerm[] terms, IEnumerable<long> termIds,
            IEnumerable<long> termIds2 = null)
        {
            // Ids from both lists are merged into one set. An empty set returns an empty map
            // without scanning.
            var map = new HashSet<long>(termIds);
            if (termIds2 != null)
            {
                map.UnionWith(termIds2);
            }
            var result = new Dictionary<long, List<IndexFieldTerm>>();
            if (map.Count == 0)
            {
                return result;
            }
            if (compact != null)
            {
                for (var i = 0; i < compact.Length; i++)
                {
                    long termId = compact[i].TermId;
                    if (map.Contains(termId))
                    {
                        if (!result.TryGetValue(termId, out var list))
                        {
                            result[termId] = list = new List<IndexFieldTerm>(4);
                        }
                        // Compact matches produce new term objects whose position is the array
                        // index. Each list keeps position order.
                        list.Add(CreateTerm(compact[i], i));
                    }
                }
            }
            else
            {
                foreach (var term in terms)
                {
                    // The full form returns the stored objects and skips null entries.
                    if (term != null && map.Contains(term._termId))
                    {
                        if (!result.TryGetValue(term._termId, out var list))
                        {
                            result[term._termId] = list = new List<IndexFieldTerm>(4);
                        }
                        list.Add(term);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Random access by position without materializing the whole field term span.
        /// </summary>
        internal long TermIdAt(int position)
        {
            if (_bytes != null)
            {
                // if the field data exists, but has not been converted
                _bytes.DeserializeFieldFromBytes(this);
            }
            var array = _termArray;
            if (array != null)
            {
                // The unsigned compare also rejects negative positions: -1 becomes 4294967295,
                // which is never below the length. Returns -1 for an out-of-range position or a
                // null entry.
                return (uint)position < (uint)array.Length && array[position] != null ? array[position]._termId : -1L;
            }
            var compact = _compactTerms;
            return compact != null && (uint)position < (uint)compact.Length ? compact[position].TermId : -1L;
        }

        /// <summary>
        /// Random access by position without materializing the whole field term collection.
        /// </summary>
        internal IndexFieldTerm TermAt(int position)
        {
            if (_bytes != null)
            {
                // if the field data exists, but has not been converted
                _bytes.DeserializeFieldFromBytes(this);
            }
            var array = _termArray;
            if (array != null)
            {
                return (uint)position < (uint)array.Length ? array[position] : null;
            }
            var compact = _compactTerms;
            // The compact form builds a new object on every call, so two calls for one position
            // return different instances.
            return compact != null && (uint)position < (uint)compact.Length ? CreateTerm(compact[position], position) : null;
        }

        private static IndexFieldTerm[] Materialize(CompactFieldTerm[] compact)
        {
            var terms = new IndexFieldTerm[compact.Length];
            for (var i = 0; i < compact.Length; i++)
            {
                terms[i] = CreateTerm(compact[i], i);
            }
            return terms;
        }

        private static IndexFieldTerm CreateTerm(CompactFieldTerm compact, int position)
        {
            return new IndexFieldTerm
            {
                _termId = compact.TermId,
                _position = position,
                _startIndex = compact.StartIndex,
                _length = compact.Length
            };
        }

        /// <summary>
        /// Возвращает содержимое поля
        /// </summary>
        public string Value => _value;

        /// <summary>
        /// Минимальный идентификатор термина в поле сообщения
        /// </summary>
        private long _minTermId = long.MaxValue;

        /// <summary>
        /// Максимальный идентификатор термина в поле сообщения
        /// </summary>
        private long _maxTermId = long.MinValue;

        /// <summary>
        /// Создает экземпляр объекта
        /// </summary>
        /// <param name="name">Имя поля</param>
        /// <param name="value">Содержимое</param>
        public IndexField(string name, string value)
        {
            _name = name;
            _value = value;
            IsIndex = true;
        }

        /// <summary>
        /// Возвращает имя поля
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Возвращает <c>True</c> если поле необходимо хранить
        /// </summary>
        public bool IsStore { get; set; }

        /// <summary>
        /// Возвращает <c>True</c> если поле подлежит индексации
        /// </summary>
        public bool IsIndex { get; set; }

        /// <summary>
        /// Возвращает список термов поля, в том порядке, в котором они были в сообщении
        /// </summary>
        public IndexFieldTerm[] Terms
        {
            get
            {
                if (_bytes != null)
                {
                    // данные поля есть но не сконвертированы
                    _bytes.DeserializeFieldFromBytes(this);
                }
                return _terms;
            }
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        private void Init()
        {
            // The compact form never builds the cached map; lookups scan it instead.
            if (IsCompact)
            {
                return;
            }
            if (_terms == null || _items != null)
            {
                return;
            }
            if (_bytes != null)
            {
                // данные поля есть но не сконвертированы
                _bytes.DeserializeFieldFromBytes(this);
            }
            var terms = _terms;
            if (terms == null)
            {
                return;
            }

            var result = GroupByTerm(terms);

            // The bounds are only widened from their current values, never reset.
            foreach (var item in result.Keys)
            {
                if (_minTermId > item)
                {
                    _minTermId = item;
                }
                if (_maxTermId < item)
                {
                    _maxTermId = item;
                }
            }

            _items = result;
        }

        private static Dictionary<long, List<IndexFieldTerm>> GroupByTerm(IndexFieldTerm[] terms)
        {
            // Capacity is capped at 1024 + 3 so a large field does not preallocate one bucket per
            // term.
            var result = new Dictionary<long, List<IndexFieldTerm>>(Math.Min(terms.Length, 1024) + 3);
            foreach (var term in terms)
            {
                if (term == null)
                {
                    continue;
                }
                var termId = term.TermId;
                if (!result.TryGetValue(termId, out var list))
                {
                    list = new List<IndexFieldTerm>(1);
                    result.Add(termId, list);
                }
                list.Add(term);
            }
            return result;
        }

        /// <summary>
        /// Поиск терма по его идентификаторам
        /// </summary>
        /// <param name="termId">Идентификатор терма</param>
        public List<IndexFieldTerm> this[long termId]
        {
            get
            {
                if (UseScan(out var compact, out var array))
                {
                    // Scanning for a single id avoids building a map for the whole field.
                    return Scan(compact, array, new[] { termId }).TryGetValue(termId, out var list) ? list : null;
                }

                // Reading Terms converts pending bytes; a field with no terms gives null.
                if (!Terms.FastAny())
                {
                    return null;
                }

                var item = Items;
                return item != null && item.TryGetValue(termId, out var found) ? found : null;
            }
        }

        /// <summary>
        /// Поиск терма по его идентификаторам
        /// </summary>
        /// <param name="termIds">Список идентификаторов</param>
        public List<IndexFieldTerm> Find(List<long> termIds)
        {
            // Returns null when the field has no terms; otherwise returns a list, empty if nothing
            // matches. Results follow the order of termIds, and an id repeated in termIds adds its
            // terms again.
            if (UseScan(out var compact, out var array))
            {
                if ((compact != null ? compact.Length : array.Length) == 0)
                {
                    return null;
                }
                var found = Scan(compact, array, termIds);
                var result = new List<IndexFieldTerm>(termIds.Count);
                foreach (var termId in termIds)
                {
                    if (found.TryGetValue(termId, out var list))
                    {
                        result.AddRange(list);
                    }
                }
                return result;
            }

            var items = Items;
            if (items == null || items.Count == 0)
            {
                return null;
            }

            var res = new List<IndexFieldTerm>(termIds.Count);
            foreach (var id in termIds)
            {
                // The min..max check cheaply rejects ids outside the field before the dictionary
                // lookup.
                if (_minTermId <= id && _maxTermId >= id && items.ContainsKey(id))
                {
                    var data = items[id];
                    res.AddRange(data);
                }
            }

            return res;
        }

        /// <summary>
        /// Whether any term of the field has any of the given termIds
        /// </summary>
        public bool Any(List<long> termIds)
        {
            if (UseScan(out var compact, out var array))
            {
                // Returns at the first stored term whose id is in the set.
                var set = new HashSet<long>(termIds);
                if (compact != null)
                {
                    for (var i = 0; i < compact.Length; i++)
                    {
                        if (set.Contains(compact[i].TermId))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                foreach (var term in array)
                {
                    if (term != null && set.Contains(term._termId))
                    {
                        return true;
                    }
                }
                return false;
            }

            var items = Items;
            if (items == null || items.Count == 0)
            {
                return false;
            }
            foreach (var id in termIds)
            {
                if (_minTermId <= id && _maxTermId >= id && items.ContainsKey(id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Поиск терма по его идентификаторам (и/или)
        /// </summary>
        /// <param name="termIds">Идентификаторы термов равные слову из поиска</param>
        /// <param name="rtermIds">Идентификаторы термов не равные слову из поиска</param>
        public List<IndexFieldTerm> Find(List<long> termIds, List<long> rtermIds)
        {
            // Terms for an id from termIds are returned only if at least one id from rtermIds also
            // occurs in the field. Example: with termIds {5} and rtermIds {7, 9}, a field holding
            // 5 and 9 returns all terms with id 5. Without 7 or 9 in the field, nothing is
            // returned for 5.
            if (UseScan(out var compact, out var array))
            {
                if ((compact != null ? compact.Length : array.Length) == 0)
                {
                    return null;
                }
                var found = Scan(compact, array, termIds, rtermIds);
                var result = new List<IndexFieldTerm>(30);
                foreach (var termId in termIds)
                {
                    if (found.TryGetValue(termId, out var list))
                    {
                        foreach (var rid in rtermIds)
                        {
                            if (found.ContainsKey(rid))
                            {
                                result.AddRange(list);
                                // One matching id from rtermIds is enough; breaking keeps the
                                // terms from being added twice.
                                break;
                            }
                        }
                    }
                }
                return result;
            }

            var items = Items;
            if (items == null || !items.Any())
            {
                return null;
            }

            var res = new List<IndexFieldTerm>(30);
            foreach (var id in termIds)
            {
                if (_minTermId <= id && _maxTermId >= id && items.ContainsKey(id))
                {
                    foreach (var rid in rtermIds)
                    {
                        if (_minTermId <= rid && _maxTermId >= rid && items.ContainsKey(rid))
                        {
                            res.AddRange(items[id]);
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Releases the cached per-termId lookup map
        /// </summary>
        internal void ReleaseItems()
        {
            _items = null;
        }

        /// <summary>
        /// Drops the tokens and the cached lookup map once indexing is done and converts the terms to the compact form.
        /// </summary>
        internal void ReleaseIndexingData()
        {
            // Tokens are kept when the field has no term data in any form.
            if (_termArray != null || _compactTerms != null || _bytes != null)
            {
                Tokens = null;
            }
            _items = null;
            Compact();
        }

        /// <summary>
        /// Converts the term array to the compact form when every entry fits it.
        /// </summary>
        private void Compact()
        {
            var array = _termArray;
            // Nothing is compacted while raw bytes are still pending conversion, or for a missing
            // or empty array.
            if (array == null || array.Length == 0 || _bytes != null)
            {
                return;
            }

            var compact = new CompactFieldTerm[array.Length];
            var min = long.MaxValue;
            var max = long.MinValue;
            for (var i = 0; i < array.Length; i++)
            {
                var term = array[i];
                // One entry that does not fit leaves the whole field in the full form. Length is
                // already a ushort and needs no range check.
                if (term == null || term._position != i || term._termId < 0 || term._termId > uint.MaxValue)
                {
                    return;
                }
                compact[i] = new CompactFieldTerm((uint)term._termId, term._startIndex, term._length);
                if (term._termId < min)
                {
                    min = term._termId;
                }
                if (term._termId > max)
                {
                    max = term._termId;
                }
            }

            _minTermId = min;
            _maxTermId = max;
            _compactTerms = compact;
            _termArray = null;
        }

        /// <summary>
        /// Доступ ко всем термам индекса
        /// </summary>
        public Dictionary<long, List<IndexFieldTerm>> Items
        {
            get
            {
                if (_items != null)
                {
                    return _items;
                }
                if (_bytes != null)
                {
                    // данные поля есть но не сконвертированы
                    _bytes.DeserializeFieldFromBytes(this);
                }
                var compact = _compactTerms;
                // The compact form gets a new, uncached dictionary on every call.
                if (_termArray == null && compact != null)
                {
                    // Materialize each term only when the API explicitly asks for the dictionary shape.
                    return GroupByTerm(Materialize(compact));
                }
                var terms = _termArray;
                if (terms != null)
                {
                    if (terms.Length > ItemsCacheThreshold)
                    {
                        // Large fields are grouped without caching the map.
                        return GroupByTerm(terms);
                    }
                    // Locking on the term array lets only one thread build the map. The null check
                    // inside skips work another thread has already done.
                    lock (terms)
                    {
                        if (_items == null)
                        {
                            Init();
                        }
                    }
                }
                return _items;
            }
        }

        /// <summary>
        /// Возвращает содержимое поля
        /// </summary>
        public override string ToString() => Value;
    }

    /// <summary>
    /// Индексный терм документа
    /// </summary>
    public sealed class IndexFieldTerm
    {
        internal long _termId;
        internal int _position;
        internal ushort _length;
        internal int _startIndex;
        internal string _word;

        /// <summary>
        /// Возвращает идентификатор слова
        /// </summary>
        public long TermId => _termId;

        /// <summary>
        /// Возвращает необработанной слово
        /// </summary>
        public string Word => _word;

        /// <summary>
        /// Возвращает позицию в документе
        /// </summary>
        public int Position => _position;

        /// <summary>
        /// Возвращает смещение в документе, от которого начинается слово
        /// </summary>
        public int StartIndex => _startIndex;

        /// <summary>
        /// Возвращает длину слова
        /// </summary>
        public int Length => _length;

        public override string ToString() => _word;

        /// <summary>
        /// Сериализация объекта
        /// </summary>
        /// <returns></returns>
        internal byte[] SerializeBytesOld()
        {
            // BitConverter writes in the machine's byte order, and _length is a ushort. The result
            // is therefore 8 + 4 + 4 + 2 = 18 bytes, in the order termId, position, startIndex,
            // length.
            var list = new List<byte>(20);
            list.AddRange(BitConverter.GetBytes(_termId));
            list.AddRange(BitConverter.GetBytes(_position));
            list.AddRange(BitConverter.GetBytes(_startIndex));
            list.AddRange(BitConverter.GetBytes(_length));
            return list.ToArray();
        }

        /// <summary>
        /// Сериализация объекта
        /// </summary>
        /// <returns></returns>
        internal byte[] SerializeBytes()
        {
            return new IndexFieldTermInternal
            {
                Length = _length,
                Position = _position,
                StartIndex = _startIndex,
                TermId = _termId,
            }.GetBytesFast(20);
        }
    }
}
