/*
 * Holds the replicated cluster state and advances it from committed log entries or snapshots,
 * copy-on-write. Each change deep-clones the current state, mutates the copy, stamps Version with
 * the entry or snapshot index, then swaps the volatile reference. Readers of State therefore see
 * either the whole old state or the whole new one. A null or ignored command changes no content
 * but still advances Version.
 */
using Bralanor.Search.Api.Host.Cluster.Entities;

using System;
using System.Linq;
using System.Text.Json;

namespace Bralanor.Search.Api.Host.Cluster {
	public sealed class ClusterStateMachine : IClusterStateMachine {
		/// <summary>
		/// Clones are JSON round-trips, so state members must serialize under these web defaults to
		/// survive Apply or Restore.
		/// </summary>
		private static readonly JsonSerializerOptions _options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
		private volatile ClusterState _state = new ClusterState();

		public ClusterState State => _state;

		public void Restore(RaftSnapshot snapshot) {
			ArgumentNullException.ThrowIfNull(snapshot);
			// A snapshot without state restores an empty state at the snapshot's index.
			var state = Clone(snapshot.State ?? new ClusterState());
			state.Version = snapshot.Index;
			_state = state;
		}

		public void Apply(RaftLogEntry entry) {
			ArgumentNullException.ThrowIfNull(entry);
			var state = Clone(_state);
			var command = entry.Command;
			if (command != null)
				Apply(state, command);
			state.Version = entry.Index;
			_state = state;
		}

		public static T Clone<T>(T value) {
			var data = JsonSerializer.SerializeToUtf8Bytes(value, _options);
			return JsonSerializer.Deserialize<T>(data, _options);
		}

		private static void Apply(ClusterState state, ClusterCommand command) {
			switch (command.Type) {
				case ClusterCommandType.Bootstrap:
					state.ClusterId = command.ClusterId;
					// A null voter list keeps the current voters, while a non-null list replaces
					// them, even when empty.
					state.Voters = command.Voters?.ToList() ?? state.Voters;
					break;
				case ClusterCommandType.SetVoters:
					// An empty or null list is ignored here.
					if (command.Voters?.Count > 0)
						state.Voters = command.Voters.ToList();
					break;
				case ClusterCommandType.RegisterNode:
					if (!string.IsNullOrEmpty(command.Node?.NodeName))
						state.Nodes[command.Node.NodeName] = command.Node;
					break;
				case ClusterCommandType.RemoveNode:
					if (command.NodeName != null)
						state.Nodes.Remove(command.NodeName);
					break;
				case ClusterCommandType.CreateIndex:
					// Creating an index is first-writer-wins, and a duplicate name leaves the
					// existing definition in place.
					if (!string.IsNullOrEmpty(command.Index?.Name) && !state.Indexes.ContainsKey(command.Index.Name))
						state.Indexes[command.Index.Name] = command.Index;
					break;
				case ClusterCommandType.DeleteIndex:
					if (command.IndexName != null)
						state.Indexes.Remove(command.IndexName);
					break;
				case ClusterCommandType.UpdateShards:
					// Replaces the whole shard list, but only for an index that already exists.
					if (command.Index?.Name != null && state.Indexes.TryGetValue(command.Index.Name, out var index))
						index.Shards = command.Index.Shards;
					break;
				case ClusterCommandType.ShardStarted:
					SetCopyState(state, command, ShardCopyState.Started);
					break;
				case ClusterCommandType.ShardFailed:
					// A failed copy goes back to Initializing for recovery, except that
					// SetCopyState ignores this for primaries.
					SetCopyState(state, command, ShardCopyState.Initializing);
					break;
			}
		}

		private static void SetCopyState(ClusterState state, ClusterCommand command, ShardCopyState copyState) {
			if (command.IndexName == null || !state.Indexes.TryGetValue(command.IndexName, out var index))
				return;
			// Matches the node name case-insensitively; when the index, shard or copy is absent,
			// the command is a no-op.
			var routing = index.Shards?.FirstOrDefault(x => x.Shard == command.Shard);
			var copy = routing?.Copies?.FirstOrDefault(x => string.Equals(x.NodeName, command.NodeName, StringComparison.OrdinalIgnoreCase));
			if (copy == null)
				return;
			if (copyState == ShardCopyState.Initializing && copy.IsPrimary)
				return;
			copy.State = copyState;
		}
	}
}
