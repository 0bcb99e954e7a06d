/*
 * Wraps a named struct value for filtering, with a non-generic base so fields of different value
 * types can be stored and compared through one type. The generic subclass records the value's kind
 * in Type when it is built, serializes the value to bytes, and compares against another field. A
 * comparison first requires the same runtime type (Compare) or the same Type (the ordering
 * methods), then unboxes both values through Convert.ChangeType. The ordering methods test the
 * argument against this field, not the other way round: a.IsLess(b) is true when b is less than a.
 * When the kinds do not match, these methods return false.
 */
using System;
using System.Text;

namespace Bralanor.Search.Core.Documents;

public abstract class FilterField
{
    /// <summary>
    /// Internal and writable, so code in the assembly can rename a field after construction; Name
    /// reads it directly.
    /// </summary>
    internal string _name;

    public abstract bool Compare(FilterField item);
    public abstract bool IsLess(FilterField item);
    public abstract bool IsGreater(FilterField item);
    public abstract bool IsGreaterOrEqual(FilterField item);
    public abstract bool IsLessOrEqual(FilterField item);
    public abstract FilterField Clone();
    public abstract Type GetValueType();
    public abstract object GetValue();
    public abstract byte[] GetBytes();

    protected FilterField(string name)
    {
        _name = name;
    }

    public string Name => _name;

    /// <summary>
    /// Set only by the generic constructor; for value types outside the five mapped ones, such as
    /// short or byte, it keeps the enum's default value.
    /// </summary>
    public FilterValueType Type { get; protected set; }
}

/// <summary>
/// The struct constraint excludes Nullable, so _value is never null and _value.GetType() always
/// equals typeof(TValue).
/// </summary>
public sealed class FilterField<TValue> : FilterField where TValue : struct
{
    internal TValue _value;
    public TValue Value => _value;

    public FilterField(string name, TValue value) : base(name)
    {
        _value = value;
        // Maps the runtime type to a FilterValueType; int, long, DateTime, float and double are
        // the only types mapped.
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

    public override string ToString() => Value.ToString();

    /// <summary>
    /// Equal only when both fields hold the same runtime type and Equals on the boxed values
    /// agrees; for example, an int 5 against a long 5 fails the type check and gives false, with no
    /// numeric widening.
    /// </summary>
    public override bool Compare(FilterField item)
    {
        if (_value.GetType() != item.GetValueType())
        {
            return false;
        }

        return Value.Equals(item.GetValue());
    }

    /// <summary>
    /// True when the argument's value is less than this field's value (this &gt; item); a field
    /// holding 10 against an argument holding 3 gives true.
    /// </summary>
    public override bool IsLess(FilterField item)
    {
        var thisValueType = _value.GetType();
        // Fields of different kinds are never ordered against each other, so an int field compared
        // with a long field returns false instead of widening.
        if (Type != item.Type)
        {
            return false;
        }
        var value2 = item.GetValue();
        if (thisValueType == typeof(int))
        {
            // ChangeType to the field's own type boxes and unboxes the generic value so it can be
            // cast to the concrete primitive; for the argument, the Type check above has already
            // matched the kind.
            var value1 = (int)Convert.ChangeType(_value, thisValueType);
            var value = (int)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        if (thisValueType == typeof(long))
        {
            var value1 = (long)Convert.ChangeType(_value, thisValueType);
            var value = (long)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        if (thisValueType == typeof(DateTime))
        {
            // DateTime comparison looks only at ticks, so a UTC value and a local value with the
            // same clock reading count as equal.
            var value1 = (DateTime)Convert.ChangeType(_value, thisValueType);
            var value = (DateTime)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        // If either side is a float or double NaN, every ordering test returns false, including
        // the OrEqual ones, as IEEE comparisons do.
        if (thisValueType == typeof(float))
        {
            var value1 = (float)Convert.ChangeType(_value, thisValueType);
            var value = (float)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        if (thisValueType == typeof(double))
        {
            var value1 = (double)Convert.ChangeType(_value, thisValueType);
            var value = (double)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        if (thisValueType == typeof(short))
        {
            var value1 = (short)Convert.ChangeType(_value, thisValueType);
            var value = (short)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        if (thisValueType == typeof(byte))
        {
            var value1 = (byte)Convert.ChangeType(_value, thisValueType);
            var value = (byte)Convert.ChangeType(value2, thisValueType);
            return value1 > value;
        }
        // Any other struct type, for example decimal or Guid, is not ordered and yields false.
        return false;
    }

    /// <summary>
    /// True when the argument is greater than this field (this &lt; item); a field of 10 against an
    /// argument of 12 gives true.
    /// </summary>
    public override bool IsGreater(FilterField item)
    {
        var thisValueType = _value.GetType();
        if (Type != item.Type)
        {
            return false;
        }
        var value2 = item.GetValue();
        if (thisValueType == typeof(int))
        {
            var value1 = (int)Convert.ChangeType(_value, thisValueType);
            var value = (int)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(long))
        {
            var value1 = (long)Convert.ChangeType(_value, thisValueType);
            var value = (long)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(DateTime))
        {
            var value1 = (DateTime)Convert.ChangeType(_value, thisValueType);
            var value = (DateTime)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(float))
        {
            var value1 = (float)Convert.ChangeType(_value, thisValueType);
            var value = (float)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(double))
        {
            var value1 = (double)Convert.ChangeType(_value, thisValueType);
            var value = (double)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(short))
        {
            var value1 = (short)Convert.ChangeType(_value, thisValueType);
            var value = (short)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        if (thisValueType == typeof(byte))
        {
            var value1 = (byte)Convert.ChangeType(_value, thisValueType);
            var value = (byte)Convert.ChangeType(value2, thisValueType);
            return value1 < value;
        }
        return false;
    }

    /// <summary>
    /// True when the argument is greater than or equal to this field (this &lt;= item), so equal
    /// values such as 7 and 7 give true both here and in IsLessOrEqual.
    /// </summary>
    public override bool IsGreaterOrEqual(FilterField item)
    {
        var thisValueType = _value.GetType();
        if (Type != item.Type)
        {
            return false;
        }
        var value2 = item.GetValue();
        if (thisValueType == typeof(int))
        {
            var value1 = (int)Convert.ChangeType(_value, thisValueType);
            var value = (int)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(long))
        {
            var value1 = (long)Convert.ChangeType(_value, thisValueType);
            var value = (long)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(DateTime))
        {
            var value1 = (DateTime)Convert.ChangeType(_value, thisValueType);
            var value = (DateTime)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(float))
        {
            var value1 = (float)Convert.ChangeType(_value, thisValueType);
            var value = (float)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(double))
        {
            var value1 = (double)Convert.ChangeType(_value, thisValueType);
            var value = (double)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(short))
        {
            var value1 = (short)Convert.ChangeType(_value, thisValueType);
            var value = (short)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        if (thisValueType == typeof(byte))
        {
            var value1 = (byte)Convert.ChangeType(_value, thisValueType);
            var value = (byte)Convert.ChangeType(value2, thisValueType);
            return value1 <= value;
        }
        return false;
    }

    /// <summary>
    /// True when the argument is less than or equal to this field (this &gt;= item).
    /// </summary>
    public override bool IsLessOrEqual(FilterField item)
    {
        var thisValueType = _value.GetType();
        if (Type != item.Type)
        {
            return false;
        }

        var value2 = item.GetValue();
        if (thisValueType == typeof(int))
        {
            var value1 = (int)Convert.ChangeType(_value, thisValueType);
            var value = (int)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(long))
        {
            var value1 = (long)Convert.ChangeType(_value, thisValueType);
            var value = (long)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(DateTime))
        {
            var value1 = (DateTime)Convert.ChangeType(_value, thisValueType);
            var value = (DateTime)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(float))
        {
            var value1 = (float)Convert.ChangeType(_value, thisValueType);
            var value = (float)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(double))
        {
            var value1 = (double)Convert.ChangeType(_value, thisValueType);
            var value = (double)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(short))
        {
            var value1 = (short)Convert.ChangeType(_value, thisValueType);
            var value = (short)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        if (thisValueType == typeof(byte))
        {
            var value1 = (byte)Convert.ChangeType(_value, thisValueType);
            var value = (byte)Convert.ChangeType(value2, thisValueType);
            return value1 >= value;
        }
        return false;
    }

    /// <summary>
    /// Goes through the constructor, so Type is recomputed from the value rather than copied, and
    /// the struct value itself is copied.
    /// </summary>
    public override FilterField Clone()
    {
        return new FilterField<TValue>(Name, Value);
    }

    public override Type GetValueType() => _value.GetType();

    /// <summary>
    /// Boxes the value on each call; Compare relies on Equals, so the separate boxes still compare
    /// by value.
    /// </summary>
    public override object GetValue()
    {
        return _value;
    }

    /// <summary>
    /// Serializes by kind with BitConverter, which uses the machine's byte order: 4 bytes for int
    /// and float, 8 for long and double.
    /// </summary>
    public override byte[] GetBytes()
    {
        var type = _value.GetType();

        switch (Type)
        {
            case FilterValueType.Int32:
                var valueInt = (int)Convert.ChangeType(_value, type);
                return BitConverter.GetBytes(valueInt);
            case FilterValueType.Int64:
                var valueLong = (long)Convert.ChangeType(_value, type);
                return BitConverter.GetBytes(valueLong);
            case FilterValueType.DateTime:
                var valueDate = (DateTime)Convert.ChangeType(_value, type);
                // Only Ticks is written, so the DateTime's Kind is lost; the result is 8 bytes,
                // like a long.
                return BitConverter.GetBytes(valueDate.Ticks);
            case FilterValueType.Double:
                var valueDouble = (double)Convert.ChangeType(_value, type);
                return BitConverter.GetBytes(valueDouble);
            case FilterValueType.Float:
                var valueFloat = (float)Convert.ChangeType(_value, type);
                return BitConverter.GetBytes(valueFloat);
        }

        // Types with no mapped kind fall back to the UTF-8 text of ToString, so a short 42 becomes
        // the two bytes of "42" rather than a binary form.
        return Encoding.UTF8.GetBytes(_value.ToString());
    }
}
