/*
 * Reports one service's type, its name and whether it is healthy.
 */
namespace TORTELIO.Storage.Server.Services.ServicesHealth.Entities
{
    public class ServiceHealth
    {
        public ServiceType Type { get; set; }
        public string Name { get; set; }
        public bool Health { get; set; }
    }
}
