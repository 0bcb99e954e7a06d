/*
 * Defines typed filter values attached to documents, and the document object handed to indexing.
 * FilterField<TValue> records which of five numeric or date kinds it holds, orders itself against
 * another field only when the kinds match, and turns its value into bytes. IndexDocument carries
 * identity, timestamps, full-text IndexFields and FilterFields keyed by name. Its fields may be
 * held as serialized strings, and GetFields decodes them on first lookup. Clone builds a copy with
 * new field lists and cloned filter fields.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Documents;

/// <summary>
/// Non-generic base, so one IndexDocument dictionary can hold filters of different value types and
/// compare them without knowing TValue.
/// </summary>
public abstract class FilterField
{
    internal string _name;

    protected FilterField(string name)
    {
        _name = name;
    }

    public string Name => _name;

    /// <summary>
    /// Set by the FilterField&lt;TValue&gt; constructor only for int, long, DateTime, float and
    /// double; any other struct leaves the enum's default value.
    /// </summary>
    public FilterValueType Type { get; protected set; }

    public abstract bool Compare(FilterField item);

    /// <summary>
    /// In the generic implementation, each ordering method first requires equal Type values and
    /// returns false, rather than throwing, when they differ.
    /// </summary>
    public abstract bool IsLess(FilterField item);
    public abstract bool IsGreater(FilterField item);
    public abstract bool IsGreaterOrEqual(FilterField item);
    public abstract bool IsLessOrEqual(FilterField item);

    public abstract FilterField Clone();

    public abstract Type GetValueType();

    public abstract object GetValue();
    public abstract byte[] GetBytes();
}

public sealed class FilterField<TValue> : FilterField where TValue : struct
{
    internal TValue _value;

    public FilterField(string name, TValue value) : base(name)
    {
        _value = value;
        // The runtime type of the boxed value equals TValue, so the checks below map TValue to a
        // FilterValueType; FilterField<short>, for example, matches none of them and keeps the
        // default Type.
        var type = _value.GetType();
        if (type == typeof(int))
        {
            Type = FilterValueType.Int32;
        }
        else if (type == typeof(long))
        {
            Type = FilterValueType.Int64;
        }
        else if (type == typeof(DateTime))
        {
            Type = FilterValueType.DateTime;
        }
        else if (type == typeof(float))
        {
            Type = FilterValueType.Float;
        }
        else if (type == typeof(double))
        {
            Type = FilterValueType.Double;
        }
    }

    public TValue Value => _value;

    public override string ToString()
    {
        return Value.ToString();
    }

    public override bool Compare(FilterField item)
    {
        // Compares runtime types rather than Type, so an int 5 against a long 5 gives false even
        // though the numbers are equal; otherwise boxed Equals decides.
        if (_value.GetType() != item.GetValueType()) return false;

        return Value.Equals(item.GetValue());
    }

    /// <summary>
    /// Returns true when this value is greater than item's, that is, when item is less than this
    /// field: this 10 and item 3 gives 10 &gt; 3, true.
    /// </summary>
    public override bool IsLess(FilterField item)
    {
        var type = _value.GetType();
        if (Type != item.Type) return false;
        // Convert.ChangeType to the value's own type only unboxes it. The short and byte branches
        // are reached only for types whose Type stays at the default, where item may hold another
        // struct that Convert.ChangeType then converts, throwing if it cannot.
        var o = item.GetValue();
        if (type == typeof(int))
        {
            var value = (int)Convert.ChangeType(_value, type);
            var value2 = (int)Convert.ChangeType(o, type);
            return value > value2;
        }

        if (type == typeof(long))
        {
            var value = (long)Convert.ChangeType(_value, type);
            var value2 = (long)Convert.ChangeType(o, type);
            return value > value2;
        }

        if (type == typeof(DateTime))
        {
            var value = (DateTime)Convert.ChangeType(_value, type);
            var value2 = (DateTime)Convert.ChangeType(o, type);
            return value > value2;
        }

        // For float and double, a NaN on either side makes every ordering comparison false.
        if (type == typeof(float))
        {
            var value = (float)Convert.ChangeType(_value, type);
            var value2 = (float)Convert.ChangeType(o, type);
            return value > value2;
        }

        if (type == typeof(double))
        {
            var value = (double)Convert.ChangeType(_value, type);
            var value2 = (double)Convert.ChangeType(o, type);
            return value > value2;
        }

        if (type == typeof(short))
        {
            var value = (short)Convert.ChangeType(_value, type);
            var value2 = (short)Convert.ChangeType(o, type);
            return value > value2;
        }

        if (type == typeof(byte))
        {
            var value = (byte)Convert.ChangeType(_value, type);
            var value2 = (byte)Convert.ChangeType(o, type);
            return value > value2;
        }

        // Any other struct type, such as decimal, falls through to false.
        return false;
    }

    /// <summary>
    /// Returns true when this value is smaller than item's, that is, when item is greater: this 3
    /// and item 10 gives 3 &lt; 10, true; equal values give false.
    /// </summary>
    public override bool IsGreater(FilterField item)
    {
        var type = _value.GetType();
        if (Type != item.Type) return false;
        var o = item.GetValue();
        if (type == typeof(int))
        {
            var value = (int)Convert.ChangeType(_value, type);
            var value2 = (int)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(long))
        {
            var value = (long)Convert.ChangeType(_value, type);
            var value2 = (long)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(DateTime))
        {
            var value = (DateTime)Convert.ChangeType(_value, type);
            var value2 = (DateTime)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(float))
        {
            var value = (float)Convert.ChangeType(_value, type);
            var value2 = (float)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(double))
        {
            var value = (double)Convert.ChangeType(_value, type);
            var value2 = (double)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(short))
        {
            var value = (short)Convert.ChangeType(_value, type);
            var value2 = (short)Convert.ChangeType(o, type);
            return value < value2;
        }

        if (type == typeof(byte))
        {
            var value = (byte)Convert.ChangeType(_value, type);
            var value2 = (byte)Convert.ChangeType(o, type);
            return value < value2;
        }

        return false;
    }

    /// <summary>
    /// Returns true when this value is less than or equal to item's, so item is greater or equal;
    /// this 5 and item 5 gives true, and IsLessOrEqual also gives true.
    /// </summary>
    public override bool IsGreaterOrEqual(FilterField item)
    {
        var type = _value.GetType();
        if (Type != item.Type) return false;
        var o = item.GetValue();
        if (type == typeof(int))
        {
            var value = (int)Convert.ChangeType(_value, type);
            var value2 = (int)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(long))
        {
            var value = (long)Convert.ChangeType(_value, type);
            var value2 = (long)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(DateTime))
        {
            var value = (DateTime)Convert.ChangeType(_value, type);
            var value2 = (DateTime)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(float))
        {
            var value = (float)Convert.ChangeType(_value, type);
            var value2 = (float)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(double))
        {
            var value = (double)Convert.ChangeType(_value, type);
            var value2 = (double)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(short))
        {
            var value = (short)Convert.ChangeType(_value, type);
            var value2 = (short)Convert.ChangeType(o, type);
            return value <= value2;
        }

        if (type == typeof(byte))
        {
            var value = (byte)Convert.ChangeType(_value, type);
            var value2 = (byte)Convert.ChangeType(o, type);
            return value <= value2;
        }

        return false;
    }

    /// <summary>
    /// Returns true when this value is greater than or equal to item's, so item is less or equal;
    /// this 7 and item 4 gives true, while IsGreaterOrEqual gives false.
    /// </summary>
    public override bool IsLessOrEqual(FilterField item)
    {
        var type = _value.GetType();
        if (Type != item.Type) return false;
        var o = item.GetValue();
        if (type == typeof(int))
        {
            var value = (int)Convert.ChangeType(_value, type);
            var value2 = (int)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(long))
        {
            var value = (long)Convert.ChangeType(_value, type);
            var value2 = (long)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(DateTime))
        {
            var value = (DateTime)Convert.ChangeType(_value, type);
            var value2 = (DateTime)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(float))
        {
            var value = (float)Convert.ChangeType(_value, type);
            var value2 = (float)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(double))
        {
            var value = (double)Convert.ChangeType(_value, type);
            var value2 = (double)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(short))
        {
            var value = (short)Convert.ChangeType(_value, type);
            var value2 = (short)Convert.ChangeType(o, type);
            return value >= value2;
        }

        if (type == typeof(byte))
        {
            var value = (byte)Convert.ChangeType(_value, type);
            var value2 = (byte)Convert.ChangeType(o, type);
            return value >= value2;
        }

        return false;
    }

    /// <summary>
    /// TValue is a struct, so the copy holds its own value and shares nothing with this field.
    /// </summary>
    public override FilterField Clone()
    {
        return new FilterField<TValue>(Name, Value);
    }

    public override Type GetValueType()
    {
        return _value.GetType();
    }

    public override object GetValue()
    {
        return _value;
    }

    public override byte[] GetBytes()
    {
        var type = _value.GetType();
        // Dispatches on Type: Int32 and Float give 4 bytes, Int64 and Double give 8, and DateTime
        // gives its Ticks as 8 bytes, all in BitConverter's machine byte order. A default Type
        // falls back to the UTF-8 text of ToString. Example: int 258 on a little-endian machine
        // gives 02 01 00 00.
        return Type switch
        {
            FilterValueType.Int32 => BitConverter.GetBytes((int)Convert.ChangeType(_value, type)),
            FilterValueType.Int64 => BitConverter.GetBytes((long)Convert.ChangeType(_value, type)),
            FilterValueType.DateTime => BitConverter.GetBytes(((DateTime)Convert.ChangeType(_value, type)).Ticks),
            FilterValueType.Double => BitConverter.GetBytes((double)Convert.ChangeType(_value, type)),
            FilterValueType.Float => BitConverter.GetBytes((float)Convert.ChangeType(_value, type)),
            _ => System.Text.Encoding.UTF8.GetBytes(_value.ToString()!)
        };
    }
}

/// <summary>
///     Документ для индексации
/// </summary>
public sealed class IndexDocument
{
    /// <summary>
    /// Nothing in this class assigns it, so it stays null unless set from elsewhere in the
    /// assembly.
    /// </summary>
    internal double? _score;

    internal FileRowInfo? FileRowInfo;

    internal string _externalId;
    internal long _id;
    internal DocumentType _documentType;
    internal DateTime _timestamp;
    internal DateTime _published;

    public IndexDocument(string externalId)
    {
        // Both dates start at the current UTC time; the longest constructor overwrites them.
        _timestamp = DateTime.UtcNow;
        _published = DateTime.UtcNow;
        _externalId = externalId;
    }

    public IndexDocument(string externalId, long id)
        : this(externalId)
    {
        _id = id;
    }

    public IndexDocument(string externalId, long id,
        DateTime? timestamp = null, DateTime? published = null,
        DocumentType documentType = DocumentType.Unknown)
        : this(externalId, id)
    {
        // A null argument means the current UTC time, read again here, so it can differ slightly
        // from the value set by the chained constructor.
        _timestamp = timestamp ?? DateTime.UtcNow;
        _published = published ?? DateTime.UtcNow;
        _documentType = documentType;
    }

    /// <summary>
    ///     Вес найденного документа
    /// </summary>
    public double? Score => _score;

    /// <summary>
    ///     Внешний идентификатор документа
    /// </summary>
    public string ExternalId => _externalId;

    /// <summary>
    ///     Внутренний идентификатор документа
    /// </summary>
    public long Id => _id;

    /// <summary>
    ///     Код данных
    /// </summary>
    public DocumentType DocumentType => _documentType;

    /// <summary>
    ///     Timestamp
    /// </summary>
    public DateTime Timestamp => _timestamp;

    /// <summary>
    ///     Время публикации
    /// </summary>
    public DateTime Published => _published;

    internal FileRow FileRow;

    private string _hash;

    public string Hash
    {
        get
        {
            // Computed from ExternalId with ComputeMd5String on first read and cached; a null or
            // empty stored value, including one assigned through the setter, is recomputed on the
            // next read.
            if (string.IsNullOrEmpty(_hash)) _hash = ExternalId.ComputeMd5String();
            return _hash;
        }
        set => _hash = value;
    }

    /// <summary>
    /// String forms of the fields, which GetFields decodes into _fields the first time it runs
    /// while _fields is still null.
    /// </summary>
    internal List<string> _fieldSerialized;

    internal List<IndexField> _fields;

    internal Dictionary<string, FilterField> _filterFields;

    public void Add(IndexField item)
    {
        // Created on the first Add with room for three fields; until then Fields returns null.
        if (_fields == null) _fields = new List<IndexField>(3);
        _fields.Add(item);
    }

    public void Add(FilterField item)
    {
        if (_filterFields == null) _filterFields = new Dictionary<string, FilterField>(1);
        // Keyed by filter name, so Dictionary.Add throws ArgumentException when a filter with the
        // same name was already added.
        _filterFields.Add(item._name, item);
    }

    /// <summary>
    /// Returns _fields as it is: null when nothing was added, and without decoding
    /// _fieldSerialized, which only GetFields does.
    /// </summary>
    public IEnumerable<IndexField> Fields => _fields;

    /// <summary>
    /// Null when no filter field was ever added.
    /// </summary>
    public IEnumerable<FilterField> FilterFields => _filterFields?.Values;

    /// <summary>
    ///     Значение поля
    /// </summary>
    /// <param name="fName">Имя поля в индексе</param>
    public IndexField this[string fName] => GetFields(fName).FirstOrDefault();

    /// <summary>
    ///     Возвращает поля
    /// </summary>
    /// <param name="fName">Имя поля в индексе</param>
    /// <returns></returns>
    public IEnumerable<IndexField> GetFields(string fName)
    {
        // Decoding happens once, because after _fields is filled later calls reuse it; if Add ran
        // first, the serialized entries are never decoded.
        if (_fields == null && _fieldSerialized.FastAny())
        {
            _fields = new List<IndexField>(_fieldSerialized.Count);
            foreach (var f in _fieldSerialized) _fields.Add(f.DeserializeFieldFromShort());
        }

        // A field matches when its name equals fName exactly, when its upper-cased name equals
        // fName, or when fName is "*", which returns every field. For a stored name "title", both
        // "title" and "TITLE" match, but "Title" does not.
        return (_fields ?? Enumerable.Empty<IndexField>()).Where(x => x._name == fName || x._name.ToUpperInvariant() == fName || fName == "*");
    }

    public IndexDocument Clone()
    {
        // The copy starts with fresh timestamps, which are overwritten below; score, FileRowInfo
        // and FileRow are not copied.
        var doc = new IndexDocument(ExternalId, Id);
        // A new list of the same strings, so adding to one document's serialized fields leaves the
        // other's unchanged.
        doc._fieldSerialized = _fieldSerialized?.ToList();

        if (_fields != null)
        {
            doc._fields = new List<IndexField>(_fields.Count);
            // Each field is rebuilt from name, value and flags. The Tokens list is shared by
            // reference, while terms and byte forms are not carried over, so the copied fields
            // have no terms until these are set again.
            foreach (var field in _fields)
                doc._fields.Add(new IndexField(field.Name, field.Value)
                {
                    IsIndex = field.IsIndex,
                    IsStore = field.IsStore,
                    Tokens = field.Tokens
                });
        }

        if (_filterFields != null)
        {
            doc._filterFields = new Dictionary<string, FilterField>(_filterFields.Count);
            foreach (var field in _filterFields) doc._filterFields.Add(field.Key, field.Value.Clone());
        }

        doc._documentType = DocumentType;
        doc._published = Published;
        doc._timestamp = Timestamp;
        // Reading Hash here computes and caches it on the source document if it was not set yet.
        doc.Hash = Hash;
        return doc;
    }
}
