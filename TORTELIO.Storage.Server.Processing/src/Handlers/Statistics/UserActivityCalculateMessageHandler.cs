/*
 * Keeps daily per-customer activity counters: files, documents, authentications and visitors. Each
 * message names either a logged-in user or a stored file, which leads to a user and then to that
 * user's customer. The handler then updates the current UTC day's record under a key built from
 * the date and the customer. The record is loaded from cache, then from the statistics repository,
 * or created new, then incremented, saved to the repository and written back to the cache. Any
 * error is logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Messages;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Processing.Handlers.Statistics
{
    public class UserActivityCalculateMessageHandler : IMessageHandler<UserActivityCalculateMessage>
    {
        private IBusManager _bus;
        private readonly ISimpleMessageHandlerSettigns _settings;
        private readonly ICache<string, UserActivity> _cache;
        private readonly IStatisticRepository _statisticRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IUserService _userService;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IAuthUserActionsRepository _authUserActionsRepository;
        private readonly ILogger _logger;

        /// <summary>
        /// The key joins the date's default string form with the customer id, so every message for
        /// one customer on the same UTC day maps to one key, for example useractivity_{date}_7 for
        /// customer 7.
        /// </summary>
        private readonly Func<DateTime, int, string> _getKey = (date, customerId)
            => $"useractivity_{date}_{customerId}";

        public UserActivityCalculateMessageHandler(ISingleRmqBus bus, ISettings settings, ICache<string, UserActivity> cache,
            IStatisticRepository statisticRepository, IDocumentRepository documentRepository,
            IUserService userService,  ILoggerFactory loggerFactory,
            IAccessTokenRepository accessTokenRepository,
            IAuthUserActionsRepository authUserActionsRepository
            )
        {
            _bus = bus;
            _settings = settings.As();
            _cache = cache;
            _statisticRepository = statisticRepository;
            _documentRepository = documentRepository;
            _userService = userService;
            _logger = loggerFactory.CreateLogger<UserActivityCalculateMessageHandler>();
            _accessTokenRepository = accessTokenRepository;
            _authUserActionsRepository = authUserActionsRepository;
        }

        public void Handle(UserActivityCalculateMessage message)
        {
            try
            {
                var date = DateTime.UtcNow.Date;
                Contracts.Models.User user = null;

                // Messages that carry a TokenId count for nothing and end here, before any user
                // lookup.
                if (message.TokenId != null)
                {
                    return;
                }

                if (message.UserId != null)
                {
                    user = _userService.GetByIds(new List<long>() { message.UserId.Value }).FirstOrDefault();
                    if (user == null)
                    {
                        return;
                    }
                }

                // When both UserId and FileEntity are set, the file owner found here replaces the
                // user from UserId, and both counting branches below run.
                if (message.FileEntity != null)
                {
                    var file = message.FileEntity;
                    user = _userService.GetByIds(new List<long>() { file.OwnerId }).FirstOrDefault();
                    if (user == null)
                    {
                        return;
                    }
                }

                var customerId = user.CustomerId;
                var key = _getKey(date, customerId);
                // When this bus call returns true the message is not counted in this call. The key
                // passed here is the same one used for the scope below.
                if (_bus.SendBackIfLock(key, _settings, message))
                {
                    return;
                }

                // The read, increment, save and cache write all happen inside this using scope,
                // which is disposed only after the cache is updated.
                using (new ProcessKeyLockOperation(key))
                {
                    // The cache is checked first and the repository second. When neither holds a
                    // record, a new one starts with only Date and CustomerId set.
                    var activity = _cache.GetExists(new List<string> { key }).FirstOrDefault();
                        if (activity == null)
                        {
                            activity = _statisticRepository.GetUserActivity(date, customerId);
                            if (activity == null)
                            {
                                activity = new UserActivity
                                {
                                    Date = date,
                                    CustomerId = customerId,
                                };
                            }
                        }
                        if (message.FileEntity != null)
                        {
                            activity.Files++;
                            // Files counts every file event. Documents grows only when the file
                            // has exactly one version, for example a newly stored file but not a
                            // second version of an existing one.
                            if (_documentRepository.GetVersionsByFileIds(new List<long> { message.FileEntity.Id }).Count == 1)
                            {
                                activity.Documents++;
                            }
                        }
                        if (message.UserId != null)
                        {
                            activity.Auths++;
                            var visitors = _authUserActionsRepository.GetListCount(new AuthUserActionsConditions
                            {
                                DateFrom = date,
								UserIds = new long[]{user.Id},
								Types = new List<AuthActionType> { AuthActionType.Login },
                            });

                            // Auths grows on every user message. Visitors grows only while this
                            // user's logins since midnight UTC number 0 or 1, so later logins that
                            // day do not add visitors.
                            if (visitors < 2)
                            {
                                activity.Visitors++;
                            }
                        }
                        _statisticRepository.UpdateUserActivity(activity);
                        _cache.SetValue(key, activity);
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception means a failed calculation only leaves a log entry.
                _logger.LogError(ex, "Calculate user activity error, " + ex.Message);
            }
        }
    }
}
