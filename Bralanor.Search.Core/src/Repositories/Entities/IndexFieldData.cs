/*
 * Codec for one document field (its name, optional text value and terms), written as
 * "name;base64Value;term;term;".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bralanor.Search.Core.Repositories.Entities
{
  internal sealed class IndexFieldData
  {
    public string Name;
    public string Value;
    public IndexFieldTermData[] Terms;

    public IndexFieldData(string name)
    {
      this.Name = name;
    }

    public string Serialize()
    {
      // Capacity is only a size hint: three times the value length, or the name length when there
      // is no value.
      var result = new StringBuilder((Value?.Length ?? Name?.Length ?? 0) * 3 );
      var value = this.Value;
      if (string.IsNullOrEmpty(value))
      {
        // A null or empty value is written as nothing between the semicolons. Deserialize reads
        // that back as an empty string, not null.
        result.Append($"{this.Name};;");
      }
      else
      {
        var bytes = Encoding.UTF8.GetBytes(value);
        var str = Convert.ToBase64String(bytes);
        result.Append($"{this.Name};{str};");
      }


      foreach (var d in this.Terms ?? new IndexFieldTermData[0])
      {
        result.Append($"{d.Serialize()};");
      }
      return result.ToString();
    }

    public static IndexFieldData Deserialize(string value)
    {
      var item = new IndexFieldData("");
      // Splitting on ';' works because the value is Base64 and terms use commas. The trailing ';'
      // leaves an empty last part, which the default case skips.
      var backs = value.Split(';');
      var tmp = new List<IndexFieldTermData>();
      for (int j = 0; j < backs.Length; j++)
      {
        var property = backs[j];
        switch (j)
        {
          case 0:
            item.Name = property;
            break;
          case 1:
            var bytes = Convert.FromBase64String(property);
            item.Value = Encoding.UTF8.GetString(bytes);
            break;
          default:
            if (!string.IsNullOrEmpty(property))
              tmp.Add(IndexFieldTermData.Deserialize(property));
            break;
        }
      }

      if (tmp.Count > 0)
        item.Terms = tmp.ToArray();

      return item;
    }
  }
}
