/*
 * Position and span of one term inside a field, stored as four comma-separated numbers.
 */
using System.Text;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Repositories.Entities
{
  using System;

  internal sealed class IndexFieldTermData
  {
    public long Id { get; set; }
    public int Position { get; set; }

    public int StartIndex { get; set; }

    public int Len { get; set; }

    public string Serialize()
    {
      var result = new StringBuilder();
      result.Append($"{Id},{Position},{StartIndex},{Len}");

      return result.ToString();
    }

    /// <summary>
    /// Parts map by index, so "42,3,17,5" gives Id 42, Position 3, StartIndex 17 and Len 5. Missing
    /// parts leave 0, and extra parts are ignored.
    /// </summary>
    public static IndexFieldTermData Deserialize(string value)
    {
      var item = new IndexFieldTermData();
      var backs = value.Split(',');
      for (int j = 0; j < backs.Length; j++)
      {
        var property = backs[j];
        switch (j)
        {
          case 0:
            item.Id = property.FastParseUnsigInt64();
            break;
          case 1:
            item.Position = property.FastParseInt32();
            break;
          case 2:
            item.StartIndex = property.FastParseInt32();
            break;
          case 3:
            item.Len = property.FastParseInt32();
            break;
        }
      }
      return item;
    }
  }
}
