/*
 * Bundles the cluster settings, local store, raft log, state machine, membership, transport and
 * logger into one object, so they can be passed around together.
 */
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed class ClusterDependencies
    {
        public ClusterSettings Settings { get; set; }

        public IClusterLocalDb LocalDb { get; set; }

        public IRaftLog Log { get; set; }

        public IClusterStateMachine StateMachine { get; set; }

        public IClusterMembership Membership { get; set; }

        public IClusterTransport Transport { get; set; }

        public ILocalLogger Logger { get; set; }
    }
}
