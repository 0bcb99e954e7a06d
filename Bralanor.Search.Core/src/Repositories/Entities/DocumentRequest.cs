/*
 * Options for fetching documents: an optional count, timestamp and publish-date ranges, id lists,
 * a short flag that defaults to true, and a shard name.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Repositories.Entities
{
  public sealed class DocumentRequest
  {
    public int? Top;
    public DateTime? TimeStampFrom;
    public DateTime? TimeStampTo;
    public DateTime? PublishStampFrom;
    public DateTime? PublishStampTo;
    public List<long> Ids;
    public long[] ArrayIds;
    public bool? IsShort = true;

    public string Shard;
  }
}
