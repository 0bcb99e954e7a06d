/*
 * Lists the kinds of cluster commands; JSON carries each by name, not number.
 */
using System.Text.Json.Serialization;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ClusterCommandType
{
    NoOp,

    Bootstrap,

    SetVoters,

    RegisterNode,

    RemoveNode,

    CreateIndex,

    DeleteIndex,

    UpdateShards,

    ShardStarted,

    ShardFailed,

    /// <summary>
    /// These three take explicit values 100 to 102, apart from the implicit 0 to 9 above.
    /// </summary>
    AddVoter = 100,

    RemoveVoter = 101,

    MoveShard = 102,
}
