/*
 * Reports whether each service the host reaches over HTTP is up. GetHealths takes a client from
 * the named "HealthClient" registration in Startup, which sets a 10 second timeout. It passes that
 * client to Check once per service; only the search service is checked now. Check sends a blocking
 * GET to the service URL and turns the result into a ServiceHealth record. A timeout, a connection
 * failure or any other exception yields an unhealthy entry rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Bralanor.Search.Core.Rest;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.ServicesHealth;
using TORTELIO.Storage.Server.Services.ServicesHealth.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// Asks each service the host calls over HTTP (the search host) through the "HealthClient"
    /// client; a service is healthy when it answers without a server error.
    /// </summary>
    public sealed class CheckHealthService : ICheckHealthService
    {
        /// <summary>
        /// Supplies the named client; it is registered by services.AddHttpClient in Startup.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Only ApiUrl is read; it is both the probe target and the reported Name.
        /// </summary>
        private readonly ISearchServiceSettings _searchServiceSettings;

        public CheckHealthService(IHttpClientFactory httpClientFactory, ISearchServiceSettings searchServiceSettings)
        {
            _httpClientFactory = httpClientFactory;
            _searchServiceSettings = searchServiceSettings;
        }

        public List<ServiceHealth> GetHealths(User user, int customerId)
        {
            // The name must match the AddHttpClient("HealthClient") registration in Startup; any
            // other name gets a client without the 10 second timeout.
            var client = _httpClientFactory.CreateClient("HealthClient");
            // Adding a service means adding one more Check call to this list, with its own
            // ServiceType and URL.
            return new List<ServiceHealth> { Check(client, ServiceType.Search, _searchServiceSettings.ApiUrl) };
        }

        private static ServiceHealth Check(HttpClient client, ServiceType type, string url)
        {
            bool health;
            try
            {
                // Blocks the calling thread until the reply arrives or the client's 10 second
                // timeout throws; using disposes the response so its connection is released.
                using var response = client.GetAsync(url).GetAwaiter().GetResult();
                // Any answer below 500 counts as up: 200, 302 or 404 give true, while 500 or 503
                // give false.
                health = (int)response.StatusCode < 500;
            }
            catch (Exception)
            {
                // Timeouts, DNS or connection failures and a null or malformed URL all end here,
                // so the caller always gets an entry.
                health = false;
            }

            return new ServiceHealth { Type = type, Name = url, Health = health };
        }
    }
}
