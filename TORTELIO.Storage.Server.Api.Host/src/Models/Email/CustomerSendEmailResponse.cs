/*
 * Returns two lists of customer catalog values: those not configured and those the send did not
 * reach.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.Email
{
    public class CustomerSendEmailResponse
    {
        public List<CatalogValue> NotConfiguredCustomers { get; set; }
        
        public List<CatalogValue> NotSendedFor { get; set; }
    }
}
