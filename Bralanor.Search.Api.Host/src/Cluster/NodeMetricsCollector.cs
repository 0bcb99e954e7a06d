/*
 * Builds one NodeMetrics snapshot of this process and its machine on each CollectLocal call. CPU
 * use is the processor time the process spent since the previous call, or since construction for
 * the first call, divided by the wall time of all cores. The last CPU reading and its time are
 * therefore state shared between calls, kept under a lock, and each call both reads and replaces
 * that baseline. Memory figures come from the process working set and the GC, and the disk entry
 * comes from the drive that holds the index folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Core.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>
    /// Takes the resource snapshot of this node: process CPU since the previous snapshot, memory,
    /// threads, uptime and the disk of the index folder.
    /// </summary>
    public sealed class NodeMetricsCollector
    {
        private readonly ClusterSettings _settings;
        private readonly ISearchServiceManagerSettings _managerSettings;
        /// <summary>
        /// Null when the entry assembly or its version is missing; every snapshot then carries a
        /// null Version.
        /// </summary>
        private readonly string _version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        private readonly object _sync = new object();
        /// <summary>
        /// Baseline for the CPU delta. It is replaced together with _lastTime inside the lock, so
        /// two concurrent calls never measure from the same start.
        /// </summary>
        private TimeSpan _lastCpu;
        private DateTime _lastTime;

        public NodeMetricsCollector(ClusterSettings settings, ISearchServiceManagerSettings managerSettings)
        {
            _settings = settings;
            _managerSettings = managerSettings;
            using var process = Process.GetCurrentProcess();
            _lastCpu = process.TotalProcessorTime;
            _lastTime = DateTime.UtcNow;
        }

        public NodeMetrics CollectLocal()
        {
            using var process = Process.GetCurrentProcess();
            var now = DateTime.UtcNow;
            var cpu = process.TotalProcessorTime;
            double cpuPercent;
            lock (_sync)
            {
                // Wall time is multiplied by the core count so the result is a share of the whole
                // machine. With 4 cores and 1000 ms between calls the budget is 4000 ms, and 1000
                // ms of process CPU reads as 25%. The value is capped at 100 and is 0 when no time
                // has passed.
                var wall = (now - _lastTime).TotalMilliseconds * Environment.ProcessorCount;
                cpuPercent = wall > 0 ? Math.Min(100, (cpu - _lastCpu).TotalMilliseconds * 100 / wall) : 0;
                _lastCpu = cpu;
                _lastTime = now;
            }

            // MemoryLoadBytes and TotalAvailableMemoryBytes come from the information the GC
            // recorded at its last collection, not from a fresh reading of the machine.
            var memory = GC.GetGCMemoryInfo();
            var metrics = new NodeMetrics
            {
                NodeName = _settings.NodeName,
                Address = _settings.PublishAddress,
                Roles = _settings.Roles.ToString(),
                Version = _version,
                CpuPercent = Math.Round(cpuPercent, 2),
                CpuCores = Environment.ProcessorCount,
                ProcessMemoryMb = ToMb(process.WorkingSet64),
                GcHeapMb = ToMb(GC.GetTotalMemory(false)),
                MachineMemoryUsedMb = ToMb(memory.MemoryLoadBytes),
                MachineMemoryTotalMb = ToMb(memory.TotalAvailableMemoryBytes),
                ThreadCount = process.Threads.Count,
                UptimeSeconds = Math.Round((now - process.StartTime.ToUniversalTime()).TotalSeconds, 1)
            };

            // With no manager settings or no index folder, the application base directory is
            // measured instead. Only the path's root is passed to DriveInfo, so the entry
            // describes the whole volume.
            var folder = Path.GetFullPath(_managerSettings?.IndexFolder ?? AppDomain.CurrentDomain.BaseDirectory);
            var drive = new DriveInfo(Path.GetPathRoot(folder) ?? "/");
            // A drive that is not ready adds no entry, and Disks stays empty.
            if (drive.IsReady)
            {
                metrics.Disks.Add(new DiskMetrics
                {
                    Name = drive.Name,
                    Format = drive.DriveFormat,
                    TotalGb = ToGb(drive.TotalSize),
                    FreeGb = ToGb(drive.AvailableFreeSpace),
                    UsedGb = ToGb(drive.TotalSize - drive.AvailableFreeSpace)
                });
            }
            return metrics;
        }

        /// <summary>
        /// ToMb divides by 1024 squared and rounds to one decimal; ToGb divides by 1024 cubed and
        /// rounds to two decimals.
        /// </summary>
        private static double ToMb(long bytes) => Math.Round(bytes / 1048576.0, 1);

        private static double ToGb(long bytes) => Math.Round(bytes / 1073741824.0, 2);
    }
}
