/*
 * When team settings are enabled, publishes every customer and then every user in chunks of 100.
 * Customers go out as ExportCustomerOtherSystemMessage and users as ExportUserOtherSystemMessage,
 * one message per chunk. For users only the ids are chunked. The full users for each chunk are
 * loaded by GetByIds at the moment that chunk is published. With team settings off or missing,
 * nothing is published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Settings;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    public sealed class StartExportUserOtherSystemMessageHandler : IMessageHandler<StartExportUserOtherSystemMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICommonSettingsService _commonSettingsService;


        public StartExportUserOtherSystemMessageHandler(IUserRepository userRepository, ISingleRmqBus singleRmqBus, ICommonSettingsService commonSettingsService,
            ICustomerRepository customerRepository)
        {
            _userRepository = userRepository;
            _singleRmqBus = singleRmqBus;
            _commonSettingsService = commonSettingsService;
            _customerRepository = customerRepository;
        }

        public void Handle(StartExportUserOtherSystemMessage message)
        {
            // Missing settings or missing team settings count as disabled.
            var teamIsEnabled = _commonSettingsService.GetSettings()?.TeamSettings?.IsEnabled ?? false;

            if (teamIsEnabled == true)
            {
                var customers = _customerRepository.All();

                Send(customers, (items => {
                    _singleRmqBus.Publish(new ExportCustomerOtherSystemMessage()
                    {
                        Customers = items.ToList()
                    });
                }));

                var userIds = _userRepository.GetAll();

                Send(userIds, (items => {
                    _singleRmqBus.Publish(new ExportUserOtherSystemMessage()
                    {
                        Items = _userRepository.GetByIds(items.ToList())
                    });
                }));
            }
        }

        /// <summary>
        /// Pages through items 100 at a time with Skip and Take, so 250 items give chunks of 100,
        /// 100 and 50, after which an empty chunk stops the loop. Each page calls Skip again on the
        /// source sequence from its start. The do-while runs the action at least once, so an empty
        /// source still produces one call with an empty chunk.
        /// </summary>
        private void Send<T>(IEnumerable<T> items, Action<IEnumerable<T>> action)
        {
            var skip = 0;
            var take = 100;
            var pack = items.Skip(skip).Take(take).ToList();
            do
            {
                action.Invoke(pack);
                skip = skip + take;
                pack = items.Skip(skip).Take(take).ToList();
            } while (pack.Count > 0);
        }
    }
}
