/*
 * Company view joining id and name with a nested CompanyInfo block and the owners' ids.
 */
namespace TORTELIO.Storage.Server.Contracts.V2.Companies
{
    using System.Collections.Generic;

    public class Company
    {
        public long CompanyId { get; set; }

        public string CompanyName { get; set; }

        public CompanyInfo CompanyInfo { get; set; }

        public List<long> OwnersList { get; set; }
    }
}
