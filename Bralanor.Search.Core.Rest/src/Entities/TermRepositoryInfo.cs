/*
 * Term statistics nested in IndexRepositoryInfo and deserialized along with it.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public sealed class TermRepositoryInfo
{
    public bool IsReady { get; set; }
    public string ErrorMessage { get; set; }
    public long Count { get; set; }
    public long TreeItemCount { get; set; }
    public long WildCardCount { get; set; }
    public int ShardReady { get; set; }
}
