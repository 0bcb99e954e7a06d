/*
 * Serves a user's unread notifications and dispatches stored event reminders. Reminders enter
 * through AddEventNotifications. SendEventNotifications turns each pending reminder into a bus
 * message for the event's owner and then removes it. The user's list is read through the
 * notification repository, filtered by the user's last read date.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Messages;
using Bralanor.Msa.RabbitMq.Core.Interfaces;

namespace TORTELIO.Storage.Server.Services.Impl.Notifications
{
    /// <summary>
    /// The user's notifications, and the event reminders: stored when an event draws near, handed
    /// to the bus for the e-mail once due (to the event's owner), then taken off the list.
    /// </summary>
    public sealed class NotificationService : INotificationService
    {
        readonly INotificationRepository _notificationRepository;
        readonly IEventNotificationRepository _eventNotificationRepository;
        readonly IEventService _eventService;
        readonly IUserRepository _userRepository;
        /// <summary>
        /// Carries the reminder messages, one message per reminder.
        /// </summary>
        readonly ISingleRmqBus _bus;

        public NotificationService(INotificationRepository notificationRepository, IEventNotificationRepository eventNotificationRepository,
            IEventService eventService, IUserRepository userRepository, ISingleRmqBus bus)
        {
            _notificationRepository = notificationRepository;
            _eventNotificationRepository = eventNotificationRepository;
            _eventService = eventService;
            _userRepository = userRepository;
            _bus = bus;
        }

        public void AddEventNotifications(List<EventNotification> events)
        {
            _eventNotificationRepository.Save(events);
        }

        public void UpdateEventStatus(long id, EventNotificationStatus status)
        {
            _eventNotificationRepository.UpdateStatus(id, status);
        }

        public void SendEventNotifications()
        {
            // Only reminders still in status None are taken, one at a time. An exception from a
            // lookup or publish ends the loop: reminders already handled stay deleted and the rest
            // wait for a later call.
            foreach (var notification in _eventNotificationRepository.GetNotifications(EventNotificationStatus.None))
            {
                // The owner is looked up, ignoring rights, only for reminders on events. Any other
                // entity type, or a null event, leaves the owner null.
                var owner = notification.EntityType == EntityTypes.Events
                    ? _eventService.GetSingleEventWithoutRights(notification.EntityId)?.OwnerId
                    : null;
                var user = owner == null ? null : _userRepository.Get(owner.Value);
                if (user != null)
                {
                    _bus.Publish(new SendEventNotificationMessage { Events = new List<EventNotification> { notification }, User = user });
                }

                // The reminder is deleted whether or not a message went out, so one without a
                // known owner or user is dropped rather than retried.
                _eventNotificationRepository.Delete(notification.EntityId, notification.EntityType);
            }
        }

        public List<NotificationDataModel> Get(User user)
        {
            // The read date is fetched first and passed in, so GetUnread decides which
            // notifications count as unread for this user.
            return _notificationRepository.GetUnread(user, _notificationRepository.GetReadDate(user)).Select(x => new NotificationDataModel
            {
                Id = x.Id,
                Title = x.Title,
                Text = x.Text,
                Message = x.Message,
                Type = x.Type,
                State = x.State,
                StartDate = x.StartDate,
                EndDate = x.EndDate,
                Timestamp = x.Timestamp
            }).ToList();
        }

        public List<NotificationDataModel> Get(User user, NotificationType type)
        {
            // Filters in memory after loading all unread notifications, so the type never reaches
            // the repository query.
            return Get(user).Where(x => x.Type == type).ToList();
        }

        public void MarkAsRead(long maxId, User user)
        {
            _notificationRepository.MarkAsRead(user, maxId);
        }
    }
}
