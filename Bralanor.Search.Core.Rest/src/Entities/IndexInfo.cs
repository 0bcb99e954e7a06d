/*
 * Status records that SearchService.GetInfo deserializes, one IndexRepositoryInfo per index, each
 * with a nested TermRepositoryInfo. Properties absent from the reply keep their defaults: zero for
 * counts, false for flags and DateTime.MinValue for LastUsage.
 */
using System;

namespace Bralanor.Search.Core.Rest.Entities
{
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
        
        /// <summary>
        /// Holds an IndexState value; Newtonsoft accepts it either as a number or as a member name.
        /// </summary>
        public IndexState State { get; set; }
        
        public DateTime LastUsage { get; set; }
        
        public string ErrorMessage { get; set; }
        
        public int ShardReady { get; set; }

        public TermRepositoryInfo TermRepositoryInfo { get; set; }
    }
    
    public sealed class TermRepositoryInfo
    {
        public bool IsReady { get; set; }

        public string ErrorMessage { get; set; }

        public long Count { get; set; }

        public long TreeItemCount { get; set; }

        public long WildCardCount { get; set; }

        public int ShardReady { get; set; }
    }
}
