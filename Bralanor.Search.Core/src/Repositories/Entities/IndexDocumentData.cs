/*
 * Holds a flat, storable copy of an indexed document and a text codec for it. The constructor
 * copies an IndexDocument's header, its fields with their terms sorted by position, and its filter
 * fields. Serialize turns that copy into one semicolon-delimited line, and Deserialize reads the
 * line back. The line has five plain header values, then an optional brace-wrapped block of Base64
 * filter entries, then one Base64 entry per field, each ending with ';'. The Base64 alphabet
 * contains no ';', '{' or '}', so nested field and term text cannot be confused with the outer
 * delimiters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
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
    /// F holds the document's fields. It stays null when the source document had none, and
    /// Serialize then writes no field entries.
    /// </summary>
    public List<IndexFieldData> F;

    internal List<FilterField> FilterFields;

    public IndexDocumentData()
    {
    }

    public IndexDocumentData(IndexDocument documentData)
    {
      this.ExternalId = documentData.ExternalId;
      this.Id = documentData.Id;
      this.Timestamp = documentData.Timestamp;
      this.Published = documentData.Published;
      this.Type = documentData.DocumentType;
      var inFields = documentData._fields;
      // Because of this early return, a document without fields also leaves FilterFields unset.
      if (inFields == null)
        return;
      this.F = new List<IndexFieldData>(inFields.Count);

      foreach (var inField in inFields)
      {
        // Terms is sized up front. A field with null terms gets an empty array, which serializes
        // to no term entries and comes back as null after Deserialize.
        var item = new IndexFieldData(inField.Name)
        {
          Terms = new IndexFieldTermData[(inField.Terms?.Length ?? 0)],
          Value = inField.Value
        };
        this.F.Add(item);
        if (inField.Terms != null)
        {
          // Terms are stored in ascending position order, so index j follows position order rather
          // than the order of the source.
          var beforeArray = inField.Terms.OrderBy(x => x._position).ToArray();
          var len = beforeArray.Length;
          for (var j = 0; j < len; j++)
          {
            var indexFieldTerm = beforeArray[j];

            var term = new IndexFieldTermData();
            item.Terms[j] = term;
            term.Len = indexFieldTerm._length;
            term.Position = indexFieldTerm._position;
            term.StartIndex = indexFieldTerm._startIndex;
            term.Id = indexFieldTerm._termId;
          }
        }
      }

      if (documentData._filterFields != null)
        this.FilterFields = documentData._filterFields.Values.ToList();
    }

    /// <summary>
    /// Example with one field and no filter fields: "a;5;TypeName;pubTicks;tsTicks;" followed by
    /// the field's Base64 and ';'. Type is written by its enum name and both dates as raw ticks, so
    /// DateTimeKind is not kept.
    /// </summary>
    public string Serialize()
    {
      var tmp = new List<string>(30);
      tmp.Add($"{ExternalId};{Id};{Type};{Published.Ticks};{Timestamp.Ticks};");
      if (this.FilterFields != null)
      {
        // The braces mark the filter block. An empty list still writes "{}", which Deserialize
        // skips.
        tmp.Add("{");
        foreach (var filterField in FilterFields)
        {
          var bytes = filterField.SerializeShortBytes();
          var str = Convert.ToBase64String(bytes);
          tmp.Add($"{str};");
        }
        tmp.Add("}");
      }
      foreach (var item in F ?? Enumerable.Empty<IndexFieldData>())
      {
        var bytes = Encoding.UTF8.GetBytes(item.Serialize());
        var str = Convert.ToBase64String(bytes);
        tmp.Add($"{str};");
      }
      return string.Join("", tmp);
    }

    /// <summary>
    /// Builds the same string as Serialize, but with a StringBuilder instead of joining a list.
    /// </summary>
    public string SerializeOld()
    {
      var result = new StringBuilder();
      result.Append($"{ExternalId};{Id};{Type};{Published.Ticks};{Timestamp.Ticks};");
      if (this.FilterFields != null)
      {
        result.Append("{");
        foreach (var filterField in FilterFields)
        {
          var bytes = filterField.SerializeShortBytes();
          var str = Convert.ToBase64String(bytes);
          result.Append($"{str};");
        }
        result.Append("}");
      }
      foreach (var item in F ?? Enumerable.Empty<IndexFieldData>())
      {
        var bytes = Encoding.UTF8.GetBytes(item.Serialize());
        var str = Convert.ToBase64String(bytes);
        result.Append($"{str};");
      }

      return result.ToString();
    }

    /// <summary>
    /// Makes a single pass over the characters. Each ';' closes a segment that began at startIndex,
    /// and counter i says which segment it is: 0 to 4 for the header, and higher for filter or
    /// field entries.
    /// </summary>
    public static IndexDocumentData Deserialize(string value)
    {
      var item = new IndexDocumentData();
      var tmp = new List<IndexFieldData>();
      var startIndex = 0;
      var i = 0;
      bool isFilter = false;
      bool isFilterEnd = false;
      List<FilterField>? tmp2 = null;
      for (int j = 0; j < value.Length; j++)
      {
        var c = value[j];
        // A '{' comes right after a ';', where startIndex points at it, so moving startIndex by
        // one drops the brace from the first filter entry.
        if (c == '{')
        {
          isFilter = true;
          startIndex++;
        }
        else if (c == '}')
        {
          isFilterEnd = true;
          // After the last filter entry, the '}' sits exactly at startIndex, so it is skipped and
          // filter mode ends, and later segments decode as fields. For "{}" the brace comes right
          // after the skipped '{', so the same branch applies.
          if (j == startIndex)
          {
            startIndex++;
            isFilter = false;
            isFilterEnd = false;
          }
        }
        else if (c == ';')
        {
          var str = value.Substring(startIndex,j - startIndex);
          startIndex = j + 1;
          switch (i)
          {
            case 0:
              item.ExternalId = str;

              break;
            case 1:
              item.Id = str.FastParseUnsigInt64();
              break;
            case 2:

              item.Type = (DocumentType)System.Enum.Parse(typeof(DocumentType), str);
              break;
            case 3:
              // Dates are rebuilt from ticks and always marked UTC, whatever kind they had when
              // serialized.
              item.Published = new DateTime(str.FastParseUnsigInt64(), DateTimeKind.Utc);
              break;
            case 4:
              item.Timestamp = new DateTime(str.FastParseUnsigInt64(), DateTimeKind.Utc);
              break;
            default:
              // Blank segments are skipped with continue, which also skips the i++ below.
              if (string.IsNullOrWhiteSpace(str))
                continue;

              if (isFilter)
              {
                if (isFilterEnd)
                  isFilter = false;
                try
                {
                  // A filter entry that throws while decoding, or decodes to null, is dropped, and
                  // the rest of the line is still read.
                  var filter = str.DeserializeFilterFieldFromShort();
                  if (filter != null)
                  {
                    tmp2 ??= new List<FilterField>();
                    tmp2.Add(filter);
                  }
                }
                catch (Exception)
                {
                }
              }
              else
              {
                // Field entries are the Base64 of the UTF-8 text produced by
                // IndexFieldData.Serialize.
                var bytes = Convert.FromBase64String(str);
                var decoded = Encoding.UTF8.GetString(bytes);
                tmp.Add(IndexFieldData.Deserialize(decoded));
              }
              break;
          }
          i++;
        }
      }

      // F is always non-null after Deserialize, though it may be empty. FilterFields stays null
      // when no filter entry was read.
      item.F = tmp;
      item.FilterFields = tmp2;
      return item;
    }
  }
}
