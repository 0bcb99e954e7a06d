/*
 * Registers each requested person through the registration service, one at a time. An ApiException
 * with the Conflict code means the user already exists. That case is logged as information and
 * skipped. Any other exception is logged by the outer catch with the customer id and the person's
 * external id, and the loop goes on to the next person, so one failure does not stop the batch. A
 * null message or null request list does nothing.
 */
using System;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Messages;
using ApiErrorCode = TORTELIO.Storage.Server.Common.Consts.ApiStatusCode;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public class SaveImportedUsersMessageHandler : IMessageHandler<SaveImportedUsersMessage>
    {
        private readonly ILogger _logger;
        private readonly IRegistrationManager _registrationManager;
        private readonly IBusManager _bus;
        private readonly ISimpleMessageHandlerSettigns _settigns;
        private readonly IRegistrationService _registrationService;
        private readonly IUserQuotasRepository _userQuotasRepository;

        public SaveImportedUsersMessageHandler(
            ILoggerFactory loggerFactory,
            IRegistrationManager registrationManager,
            ISingleRmqBus bus, ISettings settings,
            IRegistrationService registrationService,
            IUserQuotasRepository userQuotasRepository)
        {
            // Uses the runtime type as the log category, so a subclass of this non-sealed class
            // logs under its own name.
            _logger = loggerFactory.CreateLogger(GetType());
            _registrationManager = registrationManager;
            _bus = bus;
            _settigns = MessageHandlerSettingsHelper.As(settings);
            _registrationService = registrationService;
            _userQuotasRepository = userQuotasRepository;
        }

        public void Handle(SaveImportedUsersMessage message)
        {
            if (message?.Requests == null)
            {
                return;
            }
            foreach (var onePerson in message.Requests)
            {
                try
                {
                    try
                    {
                        _registrationService.AddUserByAdmin(onePerson);
                    }
                    catch (ApiException ex)
                    {
                        if (ex.Code == ApiErrorCode.Conflict)
                        {
                            _logger.LogInformation($"User {onePerson.Login} is exists");
                            // Skips straight to the next person with no error logged.
                            continue;
                        }
                        else
                        {
                            // A rethrow from this catch is not caught by the sibling catch below.
                            // A non-conflict ApiException is therefore logged only once, by the
                            // outer catch.
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged here and rethrown, so the outer catch logs
                        // them a second time.
                        _logger.LogError(ex, $"User {onePerson.Login}; {ex.Message}");
                        throw;
                    }
                }
                catch (Exception exc)
                {
                    // The exception is not rethrown here, so processing moves on to the next
                    // person.
                    _logger.LogError(exc, $"CustomerId:{message.CustomerId};" + $"Save {onePerson.ExternalId} user error:{exc.Message}");
                }
            }
        }
    }
}
