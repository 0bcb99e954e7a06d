namespace Bralanor.Search.Core.Rest;

/// <summary>
/// Result of a fetch by ids; IndexName is set by the client from the request.
/// </summary>
public sealed class GetByIdResponse
{
    public string[] Ids { get; set; }
    public string IndexName { get; set; }
    public int TotalHits { get; set; }

    /// <summary>
    /// If this flag is false, you need to try again later.
    /// </summary>
    public bool IsReady { get; set; }
}
