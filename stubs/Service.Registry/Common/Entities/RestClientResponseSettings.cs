// Stand-in for Service.Registry: the address of the node a REST client talks to.
namespace Service.Registry.Common.Entities
{
    public class RestClientResponseSettings
    {
        public string Host { get; set; }
    }
}
