/*
 * Publishes users or customers through the injected queue service for export to another system,
 * but only when the common settings report team settings as enabled. Each method first checks that
 * the collection has any items, then reads the settings, then publishes one message holding the
 * whole collection as a list.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Settings.Section;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings;

namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public class ExportUserOtherSystemService : IExportUserOtherSystemService
    {
        private readonly IRabbitMqService _mqService;

        private readonly IMessageSettingsService _messageSettingsService;

        private readonly ICommonSettingsService _commonSettingsService;

        public ExportUserOtherSystemService(IRabbitMqService mqService, IMessageSettingsService messageSettingsService, ICommonSettingsService commonSettingsService)
        {
            _mqService = mqService;
            _messageSettingsService = messageSettingsService;
            _commonSettingsService = commonSettingsService;
        }

        public void SendUsers(IEnumerable<User> users)
        {
            // An empty collection publishes nothing and skips the settings lookup.
            if (users.FastAny())
            {
                // The null-conditional chain yields null when the settings or TeamSettings are
                // missing, and the comparison with true below treats that null as disabled.
                var enabledTeamExportMq = _commonSettingsService.GetSettings()?.TeamSettings?.IsEnabled;

                if (enabledTeamExportMq == true)
                {
                    // ToList reads the sequence once, so the message carries a fixed list rather
                    // than a lazy enumerable.
                    _mqService.Publish(new ExportUserOtherSystemMessage
                    {
                        Items = users.ToList()
                    });
                }
            }
        }

        public void SendCustomers(IEnumerable<Customer> customers)
        {
            if (customers.FastAny())
            {
                // Same gate as SendUsers: missing settings count as disabled.
                var enabledTeamExportMq = _commonSettingsService.GetSettings()?.TeamSettings?.IsEnabled;

                if (enabledTeamExportMq == true)
                {
                    _mqService.Publish(new ExportCustomerOtherSystemMessage
                    {
                        Customers = customers.ToList()
                    });
                }
            }
        }
    }
}
