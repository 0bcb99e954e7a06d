// Stands in for the maker's bus framework (Bralanor.Msa): one registered IMessageHandler<T>.
using System;
using Autofac.Core;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;

namespace Bralanor.Msa.Common.Services.MessageHandling.Entities
{
    public sealed class HandlerInfo
    {
        public Type MessageType { get; set; }
        public Type HandlerType { get; set; }
        public ISimpleMessageHandlerSettigns Settings { get; set; }
        public Service Service { get; set; }
        public IComponentRegistration Registration { get; set; }
    }
}
