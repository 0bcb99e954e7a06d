/*
 * Pages customers, with an optional forced customer id and a list of customer ids to skip.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Customers
{
    public class GetCustomersRequest : BasePagedRequest
    {
        public int? ForceCustomerId { get; set; }

        public List<int> SkipCustomers { get; set; }
    }
}
