// Stand-in for Service.Registry: the list of node addresses of each service, read from configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Service.Registry
{
    /// <summary>
    /// Node addresses per service from the "serviceRegistry" section: "serviceRegistry:SearchService"
    /// holds one address, a comma-separated list, or an array (serviceRegistry:SearchService:0, :1, ...).
    /// A service is named after its interface without the leading "I" (ISearchService -> SearchService).
    /// </summary>
    public class ServiceNodes
    {
        public const string SectionName = "serviceRegistry";

        private readonly IConfiguration _configuration;

        public ServiceNodes(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// appsettings.json beside the binary, then environment variables (serviceRegistry__SearchService__0=...).
        /// </summary>
        public static IConfiguration LoadConfiguration()
        {
            return new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();
        }

        public static string GetServiceName(Type serviceType)
        {
            var name = serviceType.Name;
            return serviceType.IsInterface && name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1])
                ? name.Substring(1)
                : name;
        }

        public List<string> GetHosts(string serviceName)
        {
            var section = _configuration.GetSection(SectionName).GetSection(serviceName);
            var values = section.GetChildren().Select(x => x.Value).ToList();
            if (values.Count == 0 && section.Value != null)
            {
                values = section.Value.Split(new[] { ',', ';' }).ToList();
            }

            var hosts = values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            if (hosts.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Set the node addresses of {serviceName} in configuration ({SectionName}:{serviceName}).");
            }

            return hosts;
        }
    }
}
