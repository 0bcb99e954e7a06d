using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Entities
{
    /// <summary>
    /// The lexises found for one word; CorrectedItems holds the spellings the corrector chose.
    /// </summary>
    public sealed class LexisResult
    {
        public List<Lexis> Items { get; set; } = new List<Lexis>();

        public List<string> CorrectedItems { get; set; } = new List<string>();

        public bool IsCorrected { get; set; }

        public bool IsNew { get; set; }
    }
}
