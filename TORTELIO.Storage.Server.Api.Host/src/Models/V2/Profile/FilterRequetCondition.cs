/*
 * Asks for the values of one filter type, narrowed by a query and paged by count and offset.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class FilterRequetCondition
    {
        public FilterType Type { get; set; }
        public string Query { get; set; }
        public int Count { get; set; }
        public int Offset { get; set; }
    }
}
