using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Entities.Terms
{
    /// <summary>
    /// A token of a text together with the indexed term found for it (null when none).
    /// </summary>
    public sealed class TermMatchWordToken
    {
        public MatchWordToken Token { get; set; }

        public Term Term { get; set; }
    }
}
