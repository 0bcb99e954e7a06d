/*
 * Plain data for a node's resource snapshot: identity, CPU, process and machine memory, threads,
 * uptime, reachability and a per-disk breakdown of total, free and used space.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Cluster.Entities;

/// <summary>Снимок метрик узла.</summary>
public sealed class NodeMetrics
{
	public string NodeName { get; set; }

	public string Address { get; set; }

	public string Roles { get; set; }

	public string Version { get; set; }

	public double CpuPercent { get; set; }

	public int CpuCores { get; set; }

	public double ProcessMemoryMb { get; set; }

	public double GcHeapMb { get; set; }

	public double MachineMemoryUsedMb { get; set; }

	public double MachineMemoryTotalMb { get; set; }

	public int ThreadCount { get; set; }

	public double UptimeSeconds { get; set; }

	/// <summary>
	/// Defaults to true, so a new snapshot counts as reachable unless a caller clears it.
	/// </summary>
	public bool Reachable { get; set; } = true;

	public List<DiskMetrics> Disks { get; set; } = new();
}

/// <summary>Объём и занятость диска узла.</summary>
public sealed class DiskMetrics
{
	public string Name { get; set; }

	public string Format { get; set; }

	public double TotalGb { get; set; }

	public double FreeGb { get; set; }

	public double UsedGb { get; set; }
}

/// <summary>
/// Has no fields and serves as an empty request body.
/// </summary>
public sealed class NodeMetricsRequest
{
}
