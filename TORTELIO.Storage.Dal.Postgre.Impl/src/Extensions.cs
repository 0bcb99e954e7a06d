using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    public static class Extensions
    {
        /// <summary>
        /// The items as a comma-separated list for an IN (...) clause, e.g. [1,2] gives "1,2".
        /// </summary>
        public static string ToInJoin<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            return string.Join(",", items.Select(selector));
        }
    }
}
