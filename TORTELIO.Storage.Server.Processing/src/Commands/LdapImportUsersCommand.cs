/*
 * Starts an LDAP user import for each customer whose settings have LDAP enabled. Execute reads all
 * customer settings and keeps those with an enabled Ldap section. For each one it publishes a
 * GetUserByLdapMessage carrying the LDAP settings, the customer and the date of the last sync, and
 * the import runs wherever that message is handled.
 */
using System;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Settings;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public class LdapImportUsersCommand: ICommand, IDisposable
    {
        private readonly ILdapListSettings _settingsList;
        private readonly IBusManager _busManager;
        private readonly ILogger _logger;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;

        public LdapImportUsersCommand(ILdapListSettings settingsList, ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory,
           ICustomersService customersService, ICustomerSettingsService customerSettingsService, ILdapSyncScheduleRepository ldapSyncScheduleRepository)
        {
            _settingsList = settingsList;
            _busManager = singleRmqBus;
            _logger = loggerFactory.CreateLogger<LdapImportUsersCommand>(); 
            _customerSettingsService = customerSettingsService;
            _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
        }
        public void Execute()
        {
            // One try covers the whole loop, so an exception for one customer stops the messages
            // for every customer after it.
            try
            {
                var customersWithSettings = _customerSettingsService.GetAll().ToList();
                // Customers with no Settings, with no Ldap section, or with Enabled false or null
                // are left out.
                var settings = customersWithSettings.Where(x=>x.Settings?.Ldap !=null && (x.Settings.Ldap?.Enabled ?? false)).ToList();
                
                _logger.LogInformation($"All: {customersWithSettings.Count} Ldap count:{settings.Count}" );
                foreach (var set in settings)
                {
                    // One lookup runs per enabled customer; when no sync record exists, ChangeDate
                    // in the message is null.
                    var lastSync = _ldapSyncScheduleRepository.Get(set.Customer.Id);
                    _logger.LogInformation($"Ldap send message CustomerId: {set.Settings.Ldap?.Server} Ldap count:{settings.Count}" );
                    
                    if (set.Settings.Ldap != null)
                    {
                        var message = new GetUserByLdapMessage
                        {
                            Settings = set.Settings.Ldap,
                            Customer = set.Customer,
                            ChangeDate = lastSync?.LastDate
                        };
                        _busManager.Publish(message);
                    }
                 
                }
                
            }
            catch (Exception e)
            {
                _logger.LogError("Send to import users error, " + e.Message, e );
             
            }
        }

        public void Dispose()
        {
        }
    }
}
