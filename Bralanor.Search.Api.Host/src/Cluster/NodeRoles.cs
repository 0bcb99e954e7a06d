/*
 * Flags enum, so one node can hold several roles at once, such as Master | Data.
 */
using System;
using System.Text.Json.Serialization;

namespace Bralanor.Search.Api.Host.Cluster;

[Flags]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NodeRoles
{
    None = 0,
    /// <summary>
    /// Voting membership (election participant).
    /// </summary>
    Master = 1,
    Data = 2,
    Coordinator = 4,
    Witness = 8,
}
