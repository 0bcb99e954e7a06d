/*
 * Builds one node's cluster settings from appsettings.json beside the executable, overlaid by
 * environment variables. The constructor takes a port from the first host URL and passes it into
 * Load, which fills every property from the "Cluster" section. Each typed getter falls back to its
 * default when a key is missing or unparsable, and several counts are raised to a floor. Unknown
 * roles and malformed addresses throw on any node, while the timing checks in Validate run only
 * when clustering is enabled.
 */
using Bralanor.Search.Core.Interfaces;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Configuration;

namespace Bralanor.Search.Api.Host.Cluster {
	public sealed class ClusterSettings {
		/// <summary>
		/// Used when the host URL setting is absent or its first URL ends without a port.
		/// </summary>
		private const int DefaultPort = 2664;
		private const string DataFolderName = "_cluster";
		private const NodeRoles DefaultRoles = NodeRoles.Master | NodeRoles.Data | NodeRoles.Coordinator;

		public ClusterSettings(ISearchServiceManagerSettings managerSettings) {
			var configuration = new ConfigurationBuilder()
				.SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
				.AddEnvironmentVariables()
				.Build();
			// The discovery port defaults to this host port, so cluster traffic shares the API
			// port unless Cluster:DiscoveryPort overrides it.
			var port = ParsePort(configuration.GetSection("Bralanor.Search.Api:Host").Value);
			// With no manager settings the index folder is null, and Load then roots DataFolder at
			// the application base directory.
			Load(configuration.GetSection("Cluster"), port, managerSettings?.IndexFolder);

			// Because of this check, a disabled node with bad election timings still starts; role
			// and address errors thrown from Load are not guarded this way.
			if (Enabled)
				Validate();
		}

		public bool Enabled { get; private set; }
		public string ClusterName { get; private set; }
		public string NodeName { get; private set; }
		public NodeRoles Roles { get; private set; }
		public string PublishAddress { get; private set; }
		public IReadOnlyList<string> SeedHosts { get; private set; }
		public IReadOnlyList<string> DiscoveryRanges { get; private set; }
		public int DiscoveryPort { get; private set; }
		public IReadOnlyList<string> InitialMasterNodes { get; private set; }
		public string Secret { get; private set; }
		public string DataFolder { get; private set; }
		public TimeSpan HeartbeatInterval { get; private set; }
		public TimeSpan ElectionTimeoutMin { get; private set; }
		public TimeSpan ElectionTimeoutMax { get; private set; }
		public TimeSpan NodeTimeout { get; private set; }
		public TimeSpan RequestTimeout { get; private set; }
		public TimeSpan ConnectTimeout { get; private set; }
		public TimeSpan DiscoveryInterval { get; private set; }
		public TimeSpan RangeScanInterval { get; private set; }
		public TimeSpan TickInterval { get; private set; }
		public int MaxRangeHosts { get; private set; }
		public int DiscoveryParallelism { get; private set; }
		public int SnapshotThreshold { get; private set; }
		public int MaxEntriesPerRequest { get; private set; }
		public TimeSpan ProposalTimeout { get; private set; }
		public TimeSpan ReconcileInterval { get; private set; }
		public int DefaultShardCount { get; private set; }
		public int DefaultReplicas { get; private set; }
		public TimeSpan ReplicationTimeout { get; private set; }
		public int RecoveryBatchSize { get; private set; }
		public TimeSpan SearchTimeout { get; private set; }
		public bool AllowPartialResults { get; private set; }
		public bool RebalanceEnabled { get; private set; }
		public int RebalanceThreshold { get; private set; }
		public int MaxConcurrentRelocations { get; private set; }
		/// <summary>
		/// Witness nodes vote but, per CanLead, can never lead; a node with only Data or
		/// Coordinator does neither.
		/// </summary>
		public bool IsVoter => (Roles & (NodeRoles.Master | NodeRoles.Witness)) != 0;
		public bool CanLead => (Roles & NodeRoles.Master) != 0;

		private void Load(IConfigurationSection section, int hostPort, string indexFolder) {
			Enabled = GetBool(section, "Enabled", false);
			ClusterName = GetString(section, "ClusterName", "bralanor-search");
			NodeName = GetString(section, "NodeName", Environment.MachineName);
			// An empty or missing list yields Master | Data | Coordinator, not None.
			Roles = ParseRoles(GetList(section, "Roles"));
			// This must be set before the addresses below, because NormalizeAddress uses it to
			// fill in missing ports.
			DiscoveryPort = GetInt(section, "DiscoveryPort", hostPort);
			// The interface scan in GetDefaultHost runs even when PublishAddress is configured,
			// because the default is computed before the lookup.
			var publish = GetString(section, "PublishAddress", GetDefaultHost());
			PublishAddress = NormalizeAddress(publish, DiscoveryPort);
			SeedHosts = GetList(section, "SeedHosts")
				.Select(x => NormalizeAddress(x, DiscoveryPort))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			// Unlike SeedHosts, these entries are only trimmed, not normalized or deduplicated.
			DiscoveryRanges = GetList(section, "DiscoveryRanges");
			InitialMasterNodes = GetList(section, "InitialMasterNodes");
			Secret = GetString(section, "Secret", string.Empty);
			var root = indexFolder ?? AppDomain.CurrentDomain.BaseDirectory;
			DataFolder = GetString(section, "DataFolder", Path.Combine(root, DataFolderName));
			LoadTimeouts(section);
			MaxRangeHosts = GetInt(section, "MaxRangeHosts", 1024);
			// The Math.Max floors turn zero or negative values into usable minimums; for example,
			// DiscoveryParallelism 0 becomes 1 and SnapshotThreshold 5 becomes 10.
			DiscoveryParallelism = Math.Max(1, GetInt(section, "DiscoveryParallelism", 32));
			SnapshotThreshold = Math.Max(10, GetInt(section, "SnapshotThreshold", 1000));
			MaxEntriesPerRequest = Math.Max(1, GetInt(section, "MaxEntriesPerRequest", 256));
			DefaultShardCount = Math.Max(1, GetInt(section, "DefaultShardCount", 8));
			DefaultReplicas = Math.Max(0, GetInt(section, "DefaultReplicas", 1));
			RecoveryBatchSize = Math.Max(1, GetInt(section, "RecoveryBatchSize", 1000));
			AllowPartialResults = GetBool(section, "AllowPartialResults", true);
			RebalanceEnabled = GetBool(section, "RebalanceEnabled", true);
			RebalanceThreshold = Math.Max(1, GetInt(section, "RebalanceThreshold", 1));
			MaxConcurrentRelocations = Math.Max(1, GetInt(section, "MaxConcurrentRelocations", 2));
		}

		/// <summary>
		/// GetTime rejects zero and negative spans, so each interval is positive. The defaults of
		/// 500 ms heartbeat, 1.5 s minimum and 3 s maximum election timeout pass Validate.
		/// </summary>
		private void LoadTimeouts(IConfigurationSection section) {
			HeartbeatInterval = GetTime(section, "HeartbeatInterval", TimeSpan.FromMilliseconds(500));
			ElectionTimeoutMin = GetTime(section, "ElectionTimeoutMin", TimeSpan.FromMilliseconds(1500));
			ElectionTimeoutMax = GetTime(section, "ElectionTimeoutMax", TimeSpan.FromSeconds(3));
			NodeTimeout = GetTime(section, "NodeTimeout", TimeSpan.FromSeconds(10));
			RequestTimeout = GetTime(section, "RequestTimeout", TimeSpan.FromSeconds(2));
			ConnectTimeout = GetTime(section, "ConnectTimeout", TimeSpan.FromSeconds(1));
			DiscoveryInterval = GetTime(section, "DiscoveryInterval", TimeSpan.FromSeconds(5));
			RangeScanInterval = GetTime(section, "RangeScanInterval", TimeSpan.FromMinutes(1));
			TickInterval = GetTime(section, "TickInterval", TimeSpan.FromMilliseconds(50));
			ProposalTimeout = GetTime(section, "ProposalTimeout", TimeSpan.FromSeconds(10));
			ReconcileInterval = GetTime(section, "ReconcileInterval", TimeSpan.FromSeconds(2));
			ReplicationTimeout = GetTime(section, "ReplicationTimeout", TimeSpan.FromSeconds(30));
			SearchTimeout = GetTime(section, "SearchTimeout", TimeSpan.FromSeconds(30));
		}

		/// <summary>
		/// Requires a non-empty election timeout window, with the heartbeat strictly shorter than
		/// its lower bound. For example, a 1.5 s heartbeat against a 1.5 s minimum throws.
		/// </summary>
		private void Validate() {
			if (string.IsNullOrWhiteSpace(NodeName))
				throw new InvalidOperationException("Cluster:NodeName is empty");
			if (ElectionTimeoutMax <= ElectionTimeoutMin)
				throw new InvalidOperationException("Cluster:ElectionTimeoutMax must be greater than Cluster:ElectionTimeoutMin");
			if (HeartbeatInterval >= ElectionTimeoutMin)
				throw new InvalidOperationException("Cluster:HeartbeatInterval must be less than Cluster:ElectionTimeoutMin");
		}

		/// <summary>
		/// Each entry is matched against NodeRoles case-insensitively and OR-ed in, so "master" and
		/// "Witness" combine. One unmatched entry aborts construction.
		/// </summary>
		private static NodeRoles ParseRoles(List<string> values) {
			if (values.Count == 0)
				return DefaultRoles;
			NodeRoles roles = NodeRoles.None;
			foreach (var value in values) {
				if (!Enum.TryParse<NodeRoles>(value, ignoreCase: true, out var role))
					throw new InvalidOperationException($"Unknown cluster role '{value}'");
				roles |= role;
			}
			return roles;
		}

		private static string NormalizeAddress(string address, int port) {
			// A bare host gets an http scheme so that Uri can parse it as absolute.
			var value = address.Contains("://") ? address : "http://" + address;
			if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
				throw new InvalidOperationException($"Invalid cluster address '{address}'");
			var builder = new UriBuilder(uri);
			if (uri.IsDefaultPort)
				builder.Port = port;
			// Keeps only scheme, host and port, so any path or query is dropped.
			return builder.Uri.GetLeftPart(UriPartial.Authority);
		}

		/// <summary>
		/// Returns the first IPv4 address, in enumeration order, on an up, non-loopback interface.
		/// With none found it returns 127.0.0.1.
		/// </summary>
		private static string GetDefaultHost() {
			foreach (var iface in NetworkInterface.GetAllNetworkInterfaces()) {
				if (iface.OperationalStatus != OperationalStatus.Up || iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (var addr in iface.GetIPProperties().UnicastAddresses) {
					var ip = addr.Address;
					if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
						return ip.ToString();
				}
			}
			return IPAddress.Loopback.ToString();
		}

		private static int ParsePort(string hostUrls) {
			if (string.IsNullOrEmpty(hostUrls))
				return DefaultPort;
			var first = hostUrls.Split(';')[0];
			var m = Regex.Match(first, @":(\d+)/?\s*$");
			return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : DefaultPort;
		}

		private static string GetString(IConfigurationSection section, string key, string defaultValue) {
			var value = section.GetSection(key).Value;
			// Whitespace-only values count as missing, and real values are trimmed.
			return !string.IsNullOrWhiteSpace(value)
				? value.Trim()
				: defaultValue;
		}

		private static bool GetBool(IConfigurationSection section, string key, bool defaultValue) {
			var value = section.GetSection(key).Value;
			// Accepts only "true" or "false" in any case; values like "1" or "yes" fall back to
			// the default.
			return bool.TryParse(value, out var result)
				? result
				: defaultValue;
		}

		private static int GetInt(IConfigurationSection section, string key, int defaultValue) {
			var value = section.GetSection(key).Value;
			return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
				? result
				: defaultValue;
		}

		private static TimeSpan GetTime(IConfigurationSection section, string key, TimeSpan defaultValue) {
			var value = section.GetSection(key).Value;
			// Values use TimeSpan invariant format, such as "00:00:00.500"; non-positive results
			// count as missing.
			return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var result) && result > TimeSpan.Zero
				? result
				: defaultValue;
		}

		/// <summary>
		/// Reads array children such as SeedHosts:0 and SeedHosts:1. When there are none, it splits
		/// a single comma-separated value, as an environment variable would supply. "a, b,,c"
		/// yields a, b and c.
		/// </summary>
		private static List<string> GetList(IConfigurationSection section, string key) {
			var current = section.GetSection(key);
			var result = current.GetChildren().Select(x => x.Value).ToList();
			if (result.Count == 0 && !string.IsNullOrWhiteSpace(current.Value))
				result = current.Value.Split(',').ToList();
			return result
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(x => x.Trim())
				.ToList();
		}
	}
}
