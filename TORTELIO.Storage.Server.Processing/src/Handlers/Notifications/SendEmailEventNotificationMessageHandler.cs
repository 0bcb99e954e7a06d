/*
 * Sends an email for each event notification in an incoming message and records the outcome. Each
 * item is sent through the email notify service on behalf of the message's user. The returned
 * status is written back unless the item is a File entity. When an item fails, it is marked Error
 * (files excepted), the failure is logged, and the loop goes on to the next item.
 */
using System;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Notifications;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public class SendEmailEventNotificationMessageHandler :
        IMessageHandler<SendEventNotificationMessage>
    {
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly ILogger _logger;
        private readonly INotificationService _notificationService;

        public SendEmailEventNotificationMessageHandler (
            IEmailNotifyService emailNotifyService,
            ILoggerFactory loggerFactory,
            INotificationService notificationService
        )
        {
            _emailNotifyService = emailNotifyService;
            _logger = loggerFactory.CreateLogger<SendEmailEventNotificationMessageHandler>();
            _notificationService = notificationService;
        }

        public void Handle(SendEventNotificationMessage message)
        {
            // With no events, the handler returns before any logging or sending.
            if (!message.Events.FastAny())
            {
                return;
            }

            foreach (var item in message.Events)
            {
                try {
                    _logger.LogInformation($"Start send notify: {item.EntityId}, EntityType: {item.EntityType} ");

                    var Status = _emailNotifyService.SendEventNotification(item, message.User);

                    // File entities never get a status update, on success or on failure.
                    if (item.EntityType != EntityTypes.File)
                    {
                        _notificationService.UpdateEventStatus(item.Id, Status);
                    }
                }
                catch (Exception e)
                {
                    if (item.EntityType != EntityTypes.File)
                    {
                        // If this update throws, the exception escapes the catch and the remaining
                        // items are not processed.
                        _notificationService.UpdateEventStatus(item.Id, EventNotificationStatus.Error);
                    }
                    
                    _logger.LogError(e, $"Send email notify error for EntityId: {item.EntityId}, EntityType: {item.EntityType} ");
                }
            }
        }
    }
}
