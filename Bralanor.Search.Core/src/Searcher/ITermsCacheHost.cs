using Bralanor.Search.Core.Common.Repositories.Interfaces;

namespace Bralanor.Search.Core.Searcher
{
    /// <summary>
    /// Хост для кэша TermsCache: репозиторий терминов и слот для кэшированного объекта.
    /// </summary>
    internal interface ITermsCacheHost
    {
        /// <summary>
        /// Owns the term repository and a cache slot typed as object. A null slot means no cache
        /// has been built yet.
        /// </summary>
        ITermRepository TermRepository { get; }
        object? SearchTermsCache { get; set; }
    }
}
