/*
 * Settings for the manager: close and memory-clearing intervals as TimeSpan, a never-close switch,
 * memory limits, the index folder and the shard count.
 */
namespace Bralanor.Search.Core.Interfaces
{
    public interface ISearchServiceManagerSettings
    {
        TimeSpan CloseIndexInterval { get; }
        bool NeverCloseIndex { get; }
        TimeSpan ClearMemoryInterval { get; }
        long AvailablePhysicalMemory { get; }
        long IndexLiveInterval { get; }
        string IndexFolder { get; }
        int PercentMemoryUsage { get; }
        int ShardCount { get; }
    }
}
