/*
 * Records authentication events and publishes them on a message bus. Each call builds an
 * AddUserAuthHistoryMessage from the request's IP, its User-Agent header, the user id, the login
 * and the current UTC time, and adds it to a list shared by all callers under a lock. It then
 * starts a task that is not awaited; the task publishes every queued message through the bus
 * manager and clears the list. An error while building the message is logged and not rethrown, so
 * the caller never sees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class UserAuthActivityService : IUserAuthActivityService
    {
        readonly IBusManager _busManager;
        readonly List<AddUserAuthHistoryMessage> _messages;
        readonly ILogger _logger;
        /// <summary>
        /// Guards _messages against concurrent callers and the publishing tasks.
        /// </summary>
        readonly object _sync = new object();

        public UserAuthActivityService(IBusManager busManager, ILoggerFactory loggerFactory)
        {
            _busManager = busManager;
            _messages = new List<AddUserAuthHistoryMessage>();
            _logger = loggerFactory.CreateLogger("UserAuthActivityService");
        }

        public void UserAuthActivity(HttpContext context, AuthActionType type, long? userId, string login)
        {
            try
            {
                var ip = context.Request.GetIp();
                // The headers are copied into a dictionary before the lookup; ua stays null when
                // no User-Agent entry is found.
                var agent = context.Request.Headers.ToDictionary(x => x.Key, v => v.Value.ToString()).TryGetValue(
                    "User-Agent", out var ua);
                var model = new AddUserAuthHistoryMessage
                {
                    AuthActionType = type, Login = login, Date = DateTime.UtcNow, UserAgent = ua, Ip = ip,
                    UserId = userId
                };

                lock (_sync)
                {
                    _messages.Add(model);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }

            // The count is checked again inside the lock below, because an earlier task may
            // already have published and cleared the list.
            if (_messages.Count > 0)
            {
                Task.Factory.StartNew(() =>
                {
                    lock (_sync)
                    {
                        if (_messages.Count > 0)
                        {
                            foreach (var m in _messages)
                                _busManager.Publish(m);

                            // The list is cleared only after the loop, so if Publish throws
                            // midway, all queued messages stay in the list for the next task.
                            _messages.Clear();
                        }
                    }
                });
            }
        }
    }
}
