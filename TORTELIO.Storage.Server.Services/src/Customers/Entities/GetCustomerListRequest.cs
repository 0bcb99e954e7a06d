/*
 * Query for a customer list: an optional id filter and skip list, an optional forced id, a text
 * query, an offset and a page count.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Customers.Entities
{
    public class GetCustomerListRequest
    {
        public List<int> CustomersFilter { get; set; }

        public int? ForceCustomerId { get; set; }

        public List<int> SkipCustomers { get; set; }

        public string Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
