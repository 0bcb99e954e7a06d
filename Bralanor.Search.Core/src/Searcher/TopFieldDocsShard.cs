/*
 * Collects the per-shard result pages together with a readiness flag.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher;

public sealed class TopFieldDocsShard
{
    public List<TopFieldDocs> ShardResult { get; set; }

    public bool IsReady { get; set; }
}
