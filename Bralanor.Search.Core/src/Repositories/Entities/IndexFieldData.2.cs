/*
 * Turns an indexed document into a flat text record and back. Serialize writes
 * 'ExternalId;Id;Type;PublishedTicks;TimestampTicks;'. When filter fields exist, it then writes
 * '{', each filter field's short bytes in Base64 followed by ';', and '}'. Last comes each field
 * as Base64 of the UTF-8 text from IndexFieldData.Serialize, each followed by ';'. Deserialize
 * walks the record character by character. Base64 text never contains ';', '{' or '}', so inside
 * the encoded parts those characters only mark structure. IndexFieldData and IndexFieldTermData
 * supply the inner ';'- and ','-separated formats.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Helpers;

namespace Bralanor.Search.Core.Repositories.Entities
{
    internal sealed class IndexDocumentData
    {
        public string ExternalId { get; set; }
        public long Id { get; set; }
        public DocumentType Type { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime Published { get; set; }

        /// <summary>
        /// F is never null after the document constructor or Deserialize, while FilterFields stays
        /// null when the source had none.
        /// </summary>
        public List<IndexFieldData> F;
        internal List<FilterField> FilterFields;
        public IndexDocumentData()
        {
        }

        public IndexDocumentData(IndexDocument documentData)
        {
            ExternalId = documentData.ExternalId;
            Id = documentData.Id;
            Timestamp = documentData.Timestamp;
            Published = documentData.Published;
            Type = documentData.DocumentType;

            // With no fields, F is an empty list and filter fields are still copied.
            var fields = documentData._fields;
            F = new List<IndexFieldData>(fields?.Count ?? 0);
            if (fields != null)
            foreach (var indexField in fields)
            {
                var termDataList = new IndexFieldData(indexField.Name)
                {
                    Terms = new IndexFieldTermData[indexField.Terms?.Length ?? 0],
                    Value = indexField.Value,
                };
                F.Add(termDataList);

                if (indexField.Terms != null)
                {
                    // Terms are stored sorted by position; the array was sized from the unsorted
                    // Terms, which has the same length.
                    var indexFieldTerms = indexField.Terms.OrderBy(x => x._position).ToArray();
                    var count = indexFieldTerms.Length;
                    for (var index = 0; index < count; index++)
                    {
                        var indexFieldTerm = indexFieldTerms[index];
                        var termData = new IndexFieldTermData();
                        termDataList.Terms[index] = termData;
                        termData.Len = indexFieldTerm._length;
                        termData.Position = indexFieldTerm._position;
                        termData.StartIndex = indexFieldTerm._startIndex;
                        termData.Id = indexFieldTerm._termId;
                    }
                }
            }

            if (documentData._filterFields != null)
            {
                // Filter fields are taken from the dictionary's values, so their order is the
                // dictionary's enumeration order.
                FilterFields = documentData._filterFields.Values.ToList();
            }
        }

        public string Serialize()
        {
            var sb = new List<string>(30);
            // Dates are written as raw ticks; Deserialize reads them back as UTC whatever Kind
            // they had.
            sb.Add($"{ExternalId};{Id};{Type};{Published.Ticks};{Timestamp.Ticks};");
            // Braces are written only when FilterFields is non-null, so an empty list gives '{}'
            // and null gives nothing; both read back as null FilterFields.
            if (FilterFields != null)
            {
                sb.Add("{");
                foreach (var filterField in FilterFields)
                {
                    var result = Convert.ToBase64String(filterField.SerializeShortBytes());

                    sb.Add(result + ";");
                }
                sb.Add("}");
            }
            foreach (var indexField in F)
            {
                var result = Convert.ToBase64String(Encoding.UTF8.GetBytes(indexField.Serialize()));
                sb.Add(result + ";");
            }

            return string.Join("", sb);
        }

        /// <summary>
        /// Produces the same string as Serialize, built with a StringBuilder instead of a list
        /// join.
        /// </summary>
        public string SerializeOld()
        {
            var str = new StringBuilder();
            str.Append($"{ExternalId};{Id};{Type};{Published.Ticks};{Timestamp.Ticks};");
            if (FilterFields != null)
            {
                str.Append("{");
                foreach (var filterField in FilterFields)
                {
                    var result = Convert.ToBase64String(filterField.SerializeShortBytes());

                    str.Append(result + ";");
                }
                str.Append("}");
            }
            foreach (var indexField in F)
            {
                var result = Convert.ToBase64String(Encoding.UTF8.GetBytes(indexField.Serialize()));
                str.Append(result + ";");
            }

            return str.ToString();
        }

        /// <summary>
        /// Десериализация IndexDocumentData
        /// </summary>
        public static IndexDocumentData Deserialize(string value)
        {
            var item = new IndexDocumentData();
            var indexFieldData = new List<IndexFieldData>();
            // n is the start of the current segment. pos counts segments ended by ';', except
            // blank ones after the header. Positions 0 to 4 are the header values, and everything
            // after is a filter field or an index field.
            var n = 0;
            var pos = 0;

            var hasFilterFields = false;
            var closed = false;

            List<FilterField> filterFields = null;
            for (var i = 0; i < value.Length; i++)
            {
                char t = value[i];
                if (t == '{')
                {
                    // In Serialize output, '{' directly follows the timestamp's ';', so moving n
                    // one step skips the brace.
                    hasFilterFields = true;
                    n++;
                }
                else if (t == '}')
                {
                    // A '}' at the segment start (right after the last filter field's ';', or
                    // right after '{' when the list is empty) is skipped and ends filter mode. A
                    // '}' elsewhere only sets closed, so the segment containing it is still read
                    // as a filter field and filter mode ends after it.
                    closed = true;
                    if (i == n)
                    {
                        n++;
                        hasFilterFields = false;
                        closed = false;
                    }
                }
                else if (t == ';')
                {
                    // Example: 'E;5;T;100;200;{a;b;}c;' with Base64 parts a, b and c gives header
                    // values E, 5, T, 100 and 200, then filter fields a and b. The '}' is skipped
                    // at n, and c is read as an index field.
                    var v = value.Substring(n, i - n);
                    n = i + 1;
                    switch (pos)
                    {
                        case 0:
                            item.ExternalId = v;
                            break;
                        case 1:
                            item.Id = v.FastParseUnsigInt64();
                            break;
                        case 2:
                            // Enum.Parse accepts either the name or the number that Type's
                            // ToString wrote.
                            item.Type = (DocumentType)Enum.Parse(typeof(DocumentType), v);
                            break;
                        case 3:
                            item.Published = new DateTime(v.FastParseUnsigInt64(), DateTimeKind.Utc);
                            break;
                        case 4:
                            item.Timestamp = new DateTime(v.FastParseUnsigInt64(), DateTimeKind.Utc);
                            break;
                        default:
                            // continue here skips the rest of the loop body, so pos stays
                            // unchanged and scanning moves to the next character.
                            if (string.IsNullOrWhiteSpace(v)) continue;

                            if (hasFilterFields)
                            {
                                if (closed) hasFilterFields = false;
                                // A filter field that fails to parse is dropped, and parsing goes
                                // on with the next segment.
                                try
                                {
                                    var filterField = DocumentExtensions.DeserializeFilterFieldFromShort(v);
                                    if (filterField != null)
                                    {
                                        if (filterFields == null) filterFields = new List<FilterField>();
                                        filterFields.Add(filterField);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // Index field parts are Base64 of UTF-8 text; a malformed part
                                // makes FromBase64String throw out of Deserialize.
                                var result = Encoding.UTF8.GetString(Convert.FromBase64String(v));
                                indexFieldData.Add(IndexFieldData.Deserialize(result));
                            }
                                break;
                    }
                    pos++;

                }
            }

            item.F = indexFieldData;
            item.FilterFields = filterFields;
            return item;
        }
    }

    internal sealed class IndexFieldData
    {
        public string Name;
        public string Value;
        public IndexFieldTermData[] Terms;

        public IndexFieldData(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Format: 'Name;Base64 of UTF-8 Value;', or 'Name;;' for a null or empty Value, then each
        /// term followed by ';'. Example: Name title, no Value, and one term with Id 7, Position 0,
        /// StartIndex 0 and Len 5 gives 'title;;7,0,0,5;'.
        /// </summary>
        public string Serialize()
        {
            var value = Value;
            // Initial capacity is three times the Value length, or the Name length when Value is
            // null, or zero when both are null.
            var stringBuilder = new StringBuilder((value?.Length ?? Name?.Length).GetValueOrDefault() * 3);
            var s = Value;
            if (string.IsNullOrEmpty(s))
                stringBuilder.Append($"{Name};;");
            else
            {
                var result = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

                stringBuilder.Append($"{Name};{result};");
            }
            
            if (Terms != null)
            foreach (var data in Terms)
            {
                stringBuilder.Append(data.Serialize() + ";");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Десериализация IndexFieldData
        /// </summary>
        public static IndexFieldData Deserialize(string value)
        {
            var item = new IndexFieldData("");
            // Split keeps empty entries, so 'title;;7,0,0,5;' gives the name, an empty value, one
            // term, and a trailing empty entry that is skipped.
            var funcs = value.Split(';');
            var terms = new List<IndexFieldTermData>();
            for (var i = 0; i < funcs.Length; i++)
            {
                var t = funcs[i];
                switch (i)
                {
                    case 0:
                        item.Name = t;
                        break;
                    case 1:
                        {
                            // An empty value part decodes to an empty string, so a null Value
                            // comes back as an empty string.
                            var bytes = Convert.FromBase64String(t);
                            var result = Encoding.UTF8.GetString(bytes);

                            item.Value = result;
                            break;
                        }
                    default:

                        if (string.IsNullOrEmpty(t)) continue;
                        terms.Add(IndexFieldTermData.Deserialize(t));
                        break;
                }

            }
            // Terms stays null when no term was read, so an empty Terms array reads back as null.
            if (terms.Count > 0)
                item.Terms = terms.ToArray();
            return item;
        }
    }

    internal sealed class IndexFieldTermData
    {
        public long Id { get; set; }
        public int Position { get; set; }
        public int StartIndex { get; set; }
        public int Len { get; set; }

        /// <summary>
        /// Writes 'Id,Position,StartIndex,Len'. Deserialize reads the parts by index, ignoring any
        /// after the fourth and leaving missing ones at zero.
        /// </summary>
        public string Serialize()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($"{Id},{Position},{StartIndex},{Len}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Десериализация IndexFieldTermData
        /// </summary>
        public static IndexFieldTermData Deserialize(string value)
        {
            var item = new IndexFieldTermData();
            var values = value.Split(',');
            for (int i = 0; i < values.Length; i++)
            {
                var t = values[i];
                switch (i)
                {
                    case 0:
                        item.Id = t.FastParseUnsigInt64();
                        break;
                    case 1:
                        item.Position = t.FastParseInt32();
                        break;
                    case 2:
                        item.StartIndex = t.FastParseInt32();
                        break;
                    case 3:
                        item.Len = t.FastParseInt32();
                        break;
                }

            }
            return item;
        }
    }
}
