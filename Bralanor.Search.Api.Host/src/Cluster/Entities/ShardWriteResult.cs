namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class ShardWriteResult
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// The node that was asked to execute a primary role is no longer the primary
    /// (stale routing). The coordinator must re-resolve routing and retry.
    /// </summary>
    public bool NotPrimary { get; set; }

    public long MaxSeqNo { get; set; }

    public static ShardWriteResult Ok(long maxSeqNo) => new()
    {
        Success = true,
        MaxSeqNo = maxSeqNo,
    };

    /// <summary>
    /// Success stays false; notPrimary marks stale routing, so the coordinator re-resolves routing
    /// and retries rather than failing.
    /// </summary>
    public static ShardWriteResult Fail(string error, bool notPrimary = false) => new()
    {
        Error = error,
        NotPrimary = notPrimary,
    };
}
