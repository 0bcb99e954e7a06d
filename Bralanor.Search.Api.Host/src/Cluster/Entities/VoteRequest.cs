namespace Bralanor.Search.Api.Host.Cluster.Entities;

public sealed class VoteRequest
{
    public long Term { get; set; }

    public string? CandidateName { get; set; }

    /// <summary>
    /// The candidate's last log position; voters compare it with their own log before granting.
    /// </summary>
    public long LastLogIndex { get; set; }

    public long LastLogTerm { get; set; }

    /// <summary>
    /// Pre-vote: the candidate only asks whether peers would vote for it,
    /// without bumping their terms. No node state is changed by a pre-vote request.
    /// </summary>
    public bool IsPreVote { get; set; }
}
