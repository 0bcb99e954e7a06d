/*
 * Holds a caller's IP and user agent, set by the constructor and changeable later through the
 * public setters.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public sealed class ApiContext
    {
        public ApiContext(string ip, string userAgent)
        {
            Ip = ip;
            UserAgent = userAgent;
        }

        public string Ip { get; set; }

        public string UserAgent { get; set; }
    }
}
