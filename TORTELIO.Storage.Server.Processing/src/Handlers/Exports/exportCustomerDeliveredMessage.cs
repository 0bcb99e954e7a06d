/*
 * Carries the exported customers that the customer export handler sends to its endpoint.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Export;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    public sealed class ExportCustomerDeliveredMessage
    {
        public List<ExportCustomer> Items { get; set; }
    }
}
