// Stand-in for Service.Registry: builds REST clients of the registered nodes of a service.
using System.Collections.Generic;

namespace Service.Registry.Common
{
    public interface IServiceRegistryFactory
    {
        /// <summary>A client of one node of the service, picked at random.</summary>
        TInterface CreateRest<TInterface, TImplementation>()
            where TImplementation : TInterface;

        /// <summary>arg, when not null, is handed to the client's constructor after its settings.</summary>
        TInterface CreateRest<TInterface, TImplementation>(object arg)
            where TImplementation : TInterface;

        /// <summary>One client per node of the service.</summary>
        List<TInterface> CreateAllRest<TInterface, TImplementation>()
            where TImplementation : TInterface;

        List<TInterface> CreateAllRest<TInterface, TImplementation>(object arg)
            where TImplementation : TInterface;
    }
}
