/*
 * Basic role list filter: optional ids, a text query, and paging by Offset and Count.
 */
using System.Collections.Generic;
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public class RoleListOptions
    {
        public IEnumerable<int> Ids { get; set; }

        public string Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
