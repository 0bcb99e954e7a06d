/*
 * Scheduled command that asks the notification service to send event notifications. Any exception
 * is logged instead of rethrown, so a failed run leaves the scheduler unaffected.
 */
using System;
using Bralanor.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services.Impl.Notifications;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public class SendEventNotificationCommand : ICommand, IDisposable
    {
        private INotificationService _notificationService;
        private readonly ILogger _logger;

        public SendEventNotificationCommand(
            INotificationService notificationService,
            ILoggerFactory loggerFactory
        )
        {
            _notificationService = notificationService;
            _logger = loggerFactory.CreateLogger<SendEventNotificationCommand>();
        }

        public void Execute()
        {
            try
            {
                _notificationService.SendEventNotifications();
            }
            catch (Exception e)
            {
                // The exception object is passed to the logger, so the stack trace is kept even
                // though the text holds only the message.
                _logger.LogError(e, $"Send event notifications error, {e.Message}");
            }
        }

        /// <summary>
        /// Nothing is owned here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
