/*
 * Declares search-query statistics per User: most popular and latest queries, saving, lookup and
 * Increement of one query, linking a query to a user, and Like matching on a query string.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.SearchQueryStatistics
{
    public interface ISearchQueryStatisticRepository
    {
        List<SearchQueryStatistic> GetMostPopular(User user);

        List<SearchQueryStatistic> GetLastUser(User user);

        SearchQueryStatistic Save(string query, User user);

        SearchQueryStatistic Get(string query, User user);

        void Increement(SearchQueryStatistic queryStatistic);

        void Link(SearchQueryStatistic queryStatistic, User user);

        List<SearchQueryStatistic> Like(string query, User user);
    }
}
