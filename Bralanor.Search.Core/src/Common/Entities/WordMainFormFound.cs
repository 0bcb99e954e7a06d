using System.Collections.Generic;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Entities
{
    /// <summary>
    /// A token of a text with the lexises found for it.
    /// </summary>
    public sealed class WordMainFormFound
    {
        public MatchWordToken MatchWordToken { get; set; }

        public List<Lexis> Lexis { get; set; }
    }
}
