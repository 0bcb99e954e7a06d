/*
 * Recomputes a user's storage metrics when a document event arrives. It ignores user id zero and
 * serializes work per user through a keyed lock. It then calculates used memory and document count
 * over the user's personal folder and writes the result over any earlier metrics record. The lock
 * key built by _getKey is checked on the bus first and then held for the whole calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Contracts.UserQuotas;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class CalculateUserSpaceByEventHandler : IMessageHandler<CalcUserMetricsDocumentMessage>
    {
        readonly IUserQuotasRepository _userQuotasRepository;
        readonly ILogger _logger;
        readonly IDirectoryService _directoryService;
        readonly IUserService _userService;
        IBusManager _bus;
        readonly ISimpleMessageHandlerSettigns _settings;


        /// <summary>
        /// For user 42 the key is calcmetrics_42, so two messages for the same user share one lock
        /// while different users run independently.
        /// </summary>
        readonly Func<long, string> _getKey = (long userId) => 
            $"calcmetrics_{userId}";


        public CalculateUserSpaceByEventHandler(ILoggerFactory loggerFactory, 
    IUserQuotasRepository userQuotasRepository, 
    IDirectoryService directoryService,
    IUserService userService, 
    ISingleRmqBus bus,
    ISettings settings)
        {
            _logger = loggerFactory.CreateLogger<CalculateUserSpaceByEventHandler>();
            _userQuotasRepository = userQuotasRepository;
            _directoryService = directoryService;
            _userService = userService;
            _bus = bus;
            _settings = MessageHandlerSettingsHelper.As(settings);
        }


        public void Handle(CalcUserMetricsDocumentMessage message)
        {
            if (message.UserId == 0)
                return;
            var lockValue = _getKey(message.UserId);
            // When SendBackIfLock, given the key, the settings and the message, returns true, the
            // handler returns without computing anything.
            if (_bus.SendBackIfLock(lockValue, _settings, message)) return;

            // The lock is released when the using block ends, on every path inside it, including
            // the return for a missing user.
            using (new ProcessKeyLockOperation(lockValue))
            {
                _logger.LogInformation($"Start calc metrics UserId:{message.UserId};DocumentId:{message.DocumentId}");
                // The earlier metrics are read only so that their Id can be reused further down.
                var metrics = _userQuotasRepository.GetMetricsByUser(message.UserId);

                var user = _userService.GetByIds(new List<long> { message.UserId }, false).FirstOrDefault();
                if (user == null) {
                    _logger.LogError($"CalculateUserMetrics. User {message.UserId} not found");
                    return;
                }

                // Only the MyDocuments folder is counted; when the user has none, CalculateMetrics
                // gets an empty list.
                var folders = new List<long>(1);
                var personalFolder = _directoryService.GetFolderByType(user, DirectoryType.MyDocuments);
                if (personalFolder != null) {
                    folders.Add(personalFolder.Id);
                }

                var currentMetricks = _userQuotasRepository.CalculateMetrics(message.UserId, folders);

                // Copying the existing Id onto the fresh result means AddMetrics receives the same
                // record identity instead of one without an Id.
                if (metrics != null)
                    currentMetricks.Id = metrics.Id;
                _userQuotasRepository.AddMetrics(currentMetricks);
                _logger.LogInformation($"End calc metrics UserId:{message.UserId};DocumentId:{message.DocumentId}; UsedMemory:{currentMetricks.UsedMemory};DocumentsCount:{currentMetricks.DocumentsCount}");
            }
        }
    }
}
