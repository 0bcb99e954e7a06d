// Stands in for the maker's bus framework (Bralanor.Msa): registers the bus; the host registers
// the handler and command registries and factories itself.
using Autofac;
using Bralanor.Msa.RabbitMq.Core;
using Bralanor.Msa.RabbitMq.Core.Interfaces;

namespace Bralanor.Msa.Autofac
{
    public static class AutofacContainerInstaller
    {
        public static void InstallServices(ContainerBuilder builder)
        {
            builder.RegisterType<RabbitMqBus>().AsSelf().As<IBusManager>().As<ISingleRmqBus>().As<ISimpleBus>().SingleInstance();
        }
    }
}
