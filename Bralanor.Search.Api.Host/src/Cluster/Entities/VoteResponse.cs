/*
 * Reply to a vote request: a term and whether the vote was granted.
 */
namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class VoteResponse
{
    public long Term { get; set; }

    public bool Granted { get; set; }
}
