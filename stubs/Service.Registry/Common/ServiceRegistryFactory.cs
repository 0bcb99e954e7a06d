// Stand-in for Service.Registry: builds REST clients from the node addresses set in configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Service.Registry.Common.Entities;

namespace Service.Registry.Common
{
    public class ServiceRegistryFactory : IServiceRegistryFactory
    {
        private readonly ServiceNodes _nodes;

        public ServiceRegistryFactory()
            : this(ServiceNodes.LoadConfiguration())
        {
        }

        public ServiceRegistryFactory(IConfiguration configuration)
        {
            _nodes = new ServiceNodes(configuration);
        }

        public TInterface CreateRest<TInterface, TImplementation>()
            where TImplementation : TInterface
        {
            return CreateRest<TInterface, TImplementation>(null);
        }

        public TInterface CreateRest<TInterface, TImplementation>(object arg)
            where TImplementation : TInterface
        {
            return CreateAllRest<TInterface, TImplementation>(arg).RunFunc(x => x);
        }

        public List<TInterface> CreateAllRest<TInterface, TImplementation>()
            where TImplementation : TInterface
        {
            return CreateAllRest<TInterface, TImplementation>(null);
        }

        public List<TInterface> CreateAllRest<TInterface, TImplementation>(object arg)
            where TImplementation : TInterface
        {
            return _nodes.GetHosts(ServiceNodes.GetServiceName(typeof(TInterface)))
                .Select(host => Create<TInterface, TImplementation>(host, arg))
                .ToList();
        }

        private static TInterface Create<TInterface, TImplementation>(string host, object arg)
            where TImplementation : TInterface
        {
            var settings = new RestClientResponseSettings { Host = host };
            var args = arg == null ? new object[] { settings } : new[] { settings, arg };
            return (TInterface)Activator.CreateInstance(typeof(TImplementation), args);
        }
    }
}
