/*
 * Two parser contracts that produce a GroupContainer, one from a query and a field, one from a
 * query alone.
 */
using Bralanor.Search.Core.Queries.Containers;

namespace Bralanor.Search.Core.Queries
{
    interface IQueryParser
    {
        GroupContainer Parse(string query, string field);
    }

    interface IQueryParserService
    {
        GroupContainer Parse(string query);
    }
}
