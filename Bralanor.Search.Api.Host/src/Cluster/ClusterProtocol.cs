/*
 * Holds compile-time constants that cluster nodes share: a version number, the name of the header
 * that carries the shared secret, and the paths of internal endpoints.
 */
namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Wire protocol constants shared by cluster nodes.
/// </summary>
public static class ClusterProtocol
{
    /// <summary>
    /// A const value is copied into each calling assembly when it is compiled, so changing it needs
    /// those assemblies rebuilt.
    /// </summary>
    public const int Version = 4;

    /// <summary>
    /// Header carrying the shared secret for internal endpoints.
    /// </summary>
    public const string SecretHeader = "X-Bralanor-Cluster-Secret";

    /// <summary>
    /// Every path below is this prefix plus a suffix, so changing it moves all internal endpoints
    /// together.
    /// </summary>
    public const string InternalPrefix = "/api/v1/cluster/internal";

    public const string HandshakePath = InternalPrefix + "/handshake";

    public const string VotePath = InternalPrefix + "/vote";

    public const string HeartbeatPath = InternalPrefix + "/heartbeat";

    public const string SnapshotPath = InternalPrefix + "/snapshot";

    public const string ProposePath = InternalPrefix + "/propose";

    public const string ShardWritePath = InternalPrefix + "/shard/write";

    public const string ReplicatePath = InternalPrefix + "/shard/replicate";

    public const string RecoverPath = InternalPrefix + "/shard/recover";

    public const string ShardSearchPath = InternalPrefix + "/shard/search";

    public const string ShardGetPath = InternalPrefix + "/shard/get";

    public const string MetricsPath = InternalPrefix + "/metrics";
}
