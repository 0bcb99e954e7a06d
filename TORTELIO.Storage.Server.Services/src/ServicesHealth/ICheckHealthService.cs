using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.ServicesHealth.Entities;

namespace TORTELIO.Storage.Server.Services.ServicesHealth
{
    /// <summary>
    /// Health of the services the host depends on.
    /// </summary>
    public interface ICheckHealthService
    {
        List<ServiceHealth> GetHealths(User user, int customerId);
    }
}
