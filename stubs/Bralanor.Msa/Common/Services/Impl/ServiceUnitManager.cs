// Stands in for the maker's bus framework (Bralanor.Msa): Start subscribes every registered handler
// to the queue named after its message type and schedules every command whose settings give an
// "interval" (a TimeSpan such as "01:00:00"; "0" runs it once); the first run is at Start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bralanor.Msa.Common.Repeaters;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.Interfaces;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.RabbitMq.Core;

namespace Bralanor.Msa.Common.Services.Impl
{
    public sealed class ServiceUnitManager : IServiceUnitManager
    {
        readonly IHandlerRegistry _handlerRegistry;
        readonly ICommandRegistry _commandRegistry;
        readonly ISubscriberFactory _subscriberFactory;
        readonly IRepeaterFactory _repeaterFactory;
        readonly ICommandFactory _commandFactory;
        readonly ILocalLogger _logger;
        readonly List<IDisposable> _units = new List<IDisposable>();

        public ServiceUnitManager(IHandlerRegistry handlerRegistry, ICommandRegistry commandRegistry, ISubscriberFactory subscriberFactory,
            IRepeaterFactory repeaterFactory, ICommandFactory commandFactory, ILocalLogger logger)
        {
            _handlerRegistry = handlerRegistry;
            _commandRegistry = commandRegistry;
            _subscriberFactory = subscriberFactory;
            _repeaterFactory = repeaterFactory;
            _commandFactory = commandFactory;
            _logger = logger;
        }

        public void Start()
        {
            foreach (var queue in _handlerRegistry.Handlers.GroupBy(h => h.Settings.Queue))
            {
                _units.Add(_subscriberFactory.Subscribe(queue.Key, queue.ToList()));
                _logger.Info($"Queue {queue.Key}: {string.Join(", ", queue.Select(h => h.HandlerType.Name))}");
            }
            foreach (var command in _commandRegistry.Commands)
            {
                var interval = command.Settings.GetAttStrValue("interval");
                if (interval == null)
                    continue;
                _units.Add(_repeaterFactory.Create(command.CommandType.Name, TimeSpan.Parse(interval, CultureInfo.InvariantCulture),
                    () => _commandFactory.Execute(command)));
                _logger.Info($"Command {command.CommandType.Name}: interval {interval}");
            }
        }

        public void Stop()
        {
            foreach (var unit in _units)
                unit.Dispose();
            _units.Clear();
        }
    }
}
