/*
 * Holds one document field's text and its term occurrences, and indexes the occurrences by term id
 * for lookups. Terms may arrive as an array or as a byte form in _bytes, which goes to
 * DeserializeFieldFromBytes before they are read. On first use, Items builds a dictionary from
 * term id to that id's occurrences under a lock on the term array, and records the smallest and
 * largest id. Find and Any use those bounds to skip out-of-range ids before any dictionary lookup.
 * IndexFieldTerm is one occurrence with its position and character span, and can write itself into
 * a byte form.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Documents;

/// <summary>
///     Поле документа
/// </summary>
public sealed class IndexField
{
    /// <summary>
    /// Every occurrence of every term in the field; Items regroups them by term id.
    /// </summary>
    internal IndexFieldTerm[] _terms;
    private Dictionary<long, List<IndexFieldTerm>> _items;
    internal string _value;

    internal List<MatchWordToken>? Tokens;
    /// <summary>
    ///     Значение поля
    /// </summary>
    public string Value => _value;

    /// <summary>
    /// Serialized term data; while it is set, reading Terms or Items first passes this field to
    /// DeserializeFieldFromBytes.
    /// </summary>
    internal byte[] _bytes;
    internal string _name;

    /// <summary>
    /// Start at opposite extremes so the first grouped id sets both bounds; with ids 3 and 7,
    /// lookups for 1 or 9 are rejected without touching the dictionary.
    /// </summary>
    private long _minTermId = long.MaxValue;
    private long _maxTermId = long.MinValue;

    public IndexField(string name, string value)
    {
        _name = name;
        _value = value;
        // New fields are indexed by default and not stored.
        IsIndex = true;
    }

    /// <summary>
    ///     Значение поля
    /// </summary>
    public string Name => _name;

    /// <summary>
    ///     Хранить ли поле в индексе
    /// </summary>
    public bool IsStore { get; set; }

    /// <summary>
    ///     Индексировать ли поле документа. По умолчанию = true
    /// </summary>
    public bool IsIndex { get; set; }

    /// <summary>
    ///     Термы поля
    /// </summary>
    public IndexFieldTerm[] Terms
    {
        get
        {
            if (_bytes != null)
            {
                _bytes.DeserializeFieldFromBytes(this);
            }

            return _terms;
        }
    }


    private void Init()
    {
        if (_terms == null || _items != null) return;
        if (_bytes != null) _bytes.DeserializeFieldFromBytes(this);

        // Example: terms with ids 7, 3, 7 give {7: two occurrences, 3: one}, with min 3 and max 7.
        var groups = _terms.GroupBy(x => x.TermId).ToList();
        var result = new Dictionary<long, List<IndexFieldTerm>>(groups.Count + 3);
        foreach (var g in groups)
        {
            var id = g.Key;
            if (_minTermId > id) _minTermId = id;
            if (_maxTermId < id) _maxTermId = id;
            var value = g.ToList();
            result[id] = value;
        }

        _items = result;
    }

    /// <summary>
    ///     Возвращает терм по идентификатору
    /// </summary>
    /// <param name="termId">Идентификатор терма</param>
    public List<IndexFieldTerm> this[long termId] => Terms.FastAny() && Items.ContainsKey(termId)
        ? Items[termId]
        : null;

    public List<IndexFieldTerm>? Find(List<long> termIds)
    {
        var dict = Items;
        // A field without terms returns null rather than an empty list.
        if (dict == null || dict.Count == 0) return null;

        var items = new List<IndexFieldTerm>(termIds.Count);
        // Duplicate ids in termIds add the same occurrences twice; ids absent from the field are
        // skipped.
        foreach (var termId in termIds)
            if (_minTermId <= termId && _maxTermId >= termId && dict.ContainsKey(termId))
            {
                var items2 = dict[termId];
                items.AddRange(items2);
            }

        return items;
    }

    public bool Any(List<long> termIds)
    {
        if (Items == null || !Items.Any()) return false;

        foreach (var termId in termIds)
            if (_minTermId <= termId && _maxTermId >= termId && Items.ContainsKey(termId))
                return true;
        return false;
    }

    public List<IndexFieldTerm>? Find(List<long> termIds, List<long> rtermIds)
    {
        // Keeps a termId's occurrences only when at least one id from rtermIds is also in this
        // field. termIds [3, 7] and rtermIds [9, 3] on a field holding 3 and 7 give the
        // occurrences of 3, then those of 7; with no rtermId present, the result is empty, not
        // null.
        var dict = Items;
        if (dict == null || !dict.Any()) return null;

        var items = new List<IndexFieldTerm>(30);
        foreach (var termId in termIds)
            if (_minTermId <= termId && _maxTermId >= termId && dict.ContainsKey(termId))
                foreach (var rtermId in rtermIds)
                    if (_minTermId <= rtermId && _maxTermId >= rtermId && dict.ContainsKey(rtermId))
                    {
                        items.AddRange(dict[termId]);
                        // Stops scanning rtermIds, so each termId's occurrences are added once per
                        // appearance in termIds.
                        break;
                    }

        return items;
    }

    /// <summary>
    ///     Термы поля
    /// </summary>
    public Dictionary<long, List<IndexFieldTerm>> Items
    {
        get
        {
            if (_items != null) return _items;
            if (_bytes != null)
            {
                _bytes.DeserializeFieldFromBytes(this);
            }

            // The term array itself serves as the lock, and _items is checked again inside it, so
            // concurrent first readers build the dictionary once.
            if (_terms != null)
                lock (_terms)
                {
                    if (_items == null) Init();
                }

            return _items;
        }
    }

    /// <summary>
    ///     Возвращает значение поля
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return Value;
    }
}

/// <summary>
///     Терм
/// </summary>
public sealed class IndexFieldTerm
{
    internal long _termId;
    internal int _position;
    internal ushort _length;
    internal int _startIndex;

    internal string? _word;

    /// <summary>
    ///     Идентификатор терма
    /// </summary>
    public long TermId => _termId;

    /// <summary>
    ///     Слово
    /// </summary>
    public string? Word => _word;

    /// <summary>
    ///     Позиция терма в поле
    /// </summary>
    public int Position => _position;

    /// <summary>
    ///     Начальный символ
    /// </summary>
    public int StartIndex => _startIndex;

    /// <summary>
    ///     Количество символов
    /// </summary>
    public int Length => _length;

    /// <summary>
    ///     Возвращает значение терма
    /// </summary>
    /// <returns>Значение</returns>
    public override string? ToString()
    {
        return _word;
    }

    internal byte[] SerializeBytesOld()
    {
        var bytes = new List<byte>(20);
        // Layout: 8-byte term id, 4-byte position, 4-byte start index and 2-byte length, 18 bytes
        // in machine byte order.
        bytes.AddRange(BitConverter.GetBytes(_termId));
        bytes.AddRange(BitConverter.GetBytes(_position));
        bytes.AddRange(BitConverter.GetBytes(_startIndex));
        bytes.AddRange(BitConverter.GetBytes(_length));
        return bytes.ToArray();
    }

    internal byte[] SerializeBytes()
    {
        var file = new IndexFieldTermInternal
        {
            Length = _length,
            Position = _position,
            StartIndex = _startIndex,
            TermId = _termId
        };
        // IndexFieldTermInternal and UnsafeMappingHelper set this layout, and UnsafeMappingHelper
        // is given a size of 20 bytes.
        return UnsafeMappingHelper.GetBytes(file, 20);
    }
}
