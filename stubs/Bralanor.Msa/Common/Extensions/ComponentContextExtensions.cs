// Stands in for the maker's bus framework (Bralanor.Msa): creates a registered handler or command
// with its own settings handed in as ISettings.
using Autofac;
using Autofac.Core;
using Autofac.Core.Resolving;
using Bralanor.Msa.Common.Settings;

namespace Bralanor.Msa.Common.Extensions
{
    public static class ComponentContextExtensions
    {
        public static object ResolveWithSettings(this IComponentContext context, Service service,
            IComponentRegistration registration, ISettings settings)
        {
            return context.ResolveComponent(new ResolveRequest(service,
                new ServiceRegistration(registration.ResolvePipeline, registration),
                new Parameter[] { new TypedParameter(typeof(ISettings), settings) }));
        }
    }
}
