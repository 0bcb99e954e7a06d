using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Bralanor.Search.Core.Rest.Entities;

public class SearchDocumentRequest
{
    /// <summary>

    /// List of document id from which we need to find suitable ones

    /// </summary>

    public List<string> Ids { get; set; }

    /// <summary>

    /// Search query like 'hello' or 'key1 and key2 AND key3-key4'

    /// </summary>

    public string Query { get; set; }

    /// <summary>

    /// Start timestamp for search

    /// </summary>

    public DateTime? StartTimestamp { get; set; }

    /// <summary>

    /// End timestamp for search

    /// </summary>

    public DateTime? EndTimestamp { get; set; }

    /// <summary>

    /// Search by field, default null to search in all fields

    /// </summary>

    public string Field { get; set; }

    /// <summary>

    /// Count for search results

    /// </summary>

    public int Count { get; set; }

    /// <summary>

    /// Offset of result

    /// </summary>

    public int Offset { get; set; }

    /// <summary>

    /// Request list of fields, default null gets all

    /// </summary>

    public List<string> Fields { get; set; }

    /// <summary>

    /// Result ordering field, for example PUBLISHED, TIMESTAMP, RELEVANCE

    /// </summary>

    [JsonProperty("OrderField")]
    public string Order { get; set; }

    /// <summary>

    /// Result ordering direction

    /// </summary>

    [JsonProperty("Order")]
    public SortDirection? Direction { get; set; }

    /// <summary>

    /// List of filters

    /// </summary>

    public List<SearchFilterData> Filters { get; set; }

    /// <summary>

    /// Start publish date

    /// </summary>

    public DateTime? StartPublish { get; set; }

    /// <summary>

    /// End publish date

    /// </summary>

    public DateTime? EndPublish { get; set; }

    /// <summary>
    /// Needed by the search endpoint to pick the index; the client never checks it.
    /// </summary>
    public string IndexName { get; set; }

    /// <summary>
    /// Set to choose the short form of the search result.
    /// </summary>
    public bool IsShort { get; set; }

    /// <summary>
    /// Sent only when set; null leaves the limit to the server.
    /// </summary>
    public int? TotalHitsLimit { get; set; }
}
