/*
 * Lists the two sort directions, Asc and Desc, used by searcher entities.
 */
namespace Bralanor.Search.Core.Common.Entities.Searchers
{
    public enum SortOrder
    {
        Asc,
        Desc
    }
}
