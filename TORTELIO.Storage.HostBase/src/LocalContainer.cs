using System;
using Autofac;
using TORTELIO.Storage.Server.Common.Utilities;

namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// Named resolution over the host's container: the registration of the type under that name.
    /// </summary>
    public sealed class LocalContainer : ILocalContainer
    {
        private readonly ILifetimeScope _scope;

        public LocalContainer(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public object Resolve(Type type, string name)
        {
            return _scope.ResolveNamed(name, type);
        }

        public TType Resolve<TType>(string name)
        {
            return _scope.ResolveNamed<TType>(name);
        }
    }
}
