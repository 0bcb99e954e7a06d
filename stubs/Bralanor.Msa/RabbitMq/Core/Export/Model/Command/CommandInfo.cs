// Stands in for the maker's bus framework (Bralanor.Msa): one registered ICommand.
using System;
using Autofac.Core;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;

namespace Bralanor.Msa.RabbitMq.Core.Export.Model.Command
{
    public sealed class CommandInfo
    {
        public Type CommandType { get; set; }
        public ISimpleMessageHandlerSettigns Settings { get; set; }
        public Service Service { get; set; }
        public IComponentRegistration Registration { get; set; }
    }
}
