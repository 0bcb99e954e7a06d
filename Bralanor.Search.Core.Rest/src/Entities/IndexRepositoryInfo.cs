/*
 * Status snapshot of one index, deserialized from the info and state responses. GetState wraps a
 * single returned object in a one-element array. TermRepositoryInfo holds the nested term
 * statistics.
 */
using System;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class IndexRepositoryInfo
{
    public string Name { get; set; }
    public bool IsReady { get; set; }
    public long InMemoryTermCount { get; set; }
    public long TermCount { get; set; }
    public long IndexSize { get; set; }
    public long LoadDocumentCount { get; set; }
    public long UniqueCount { get; set; }
    public long Total { get; set; }
    public IndexState State { get; set; }
    public DateTime LastUsage { get; set; }
    public string ErrorMessage { get; set; }
    public int ShardReady { get; set; }
    public int ShardCount { get; set; }
    public int Progress { get; set; }
    public long Converted { get; set; }
    public TermRepositoryInfo TermRepositoryInfo { get; set; }
}
