/*
 * Periodic command that queues reminder notifications for events starting within the next 24
 * hours. For each event with a start date and each configured reminder item, it builds a key from
 * the event's entity hash and start time. If the injected cache lacks that key, it adds an
 * EventNotification due the item's interval before the start and caches it, so later runs skip it.
 * The reminder list is fixed in the constructor. Any exception is logged and ends the run.
 */
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Notifications;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public sealed class EventNotificationCommand : ICommand, IDisposable
    {
        private readonly ICache<string, List<EventDataModel>> _cache;
        private readonly ICache<string, EventNotification> _cacheEventNotification;
        private readonly IEventService _eventService;
        private readonly IEventNotificationRepository _eventNotificationRepository;
        private readonly IEventNotificationSettings _notificationSettings;
        private readonly INotificationService _notificationService;
        private readonly ILogger _logger;
        private readonly int _interval;

        /// <summary>
        /// The "s" format gives a sortable timestamp to the second. The same start time always
        /// yields the same key, and a moved start time yields a new one.
        /// </summary>
        private string GetKey(string hash, DateTime date)
        {
            return hash + "_" + date.ToString("s");
        }

        public EventNotificationCommand (
            IEventService eventService,
            IEventNotificationRepository eventNotificationRepository,
            INotificationService notificationService,
            ILoggerFactory loggerFactory,
            ICache<string, EventNotification> cacheEventNotification
        )
        {
            _interval = 5 * 60;
            _cache = new Cache<string, List<EventDataModel>>(_interval - 60);
            _eventService = eventService;
            _eventNotificationRepository = eventNotificationRepository;
            _logger = loggerFactory.CreateLogger<EventNotificationCommand>();
            // One item: a reminder 60 minutes ahead with key "Email.OneHour". Each added item
            // would create one more notification per event.
            _notificationSettings = new EventNotificationSettings () {
                Items = new List<EventNotificationItem>() {
                        new EventNotificationItem() { Name = "OneHour", Interval = 60, MessageSettingsKey = "Email.OneHour" }
                    }
            };
            _notificationService = notificationService;
            _cacheEventNotification = cacheEventNotification;
        }

        public void Dispose ()
        {
        }

        public void Execute ()
        {
            try
            {
                // The window runs from now to 24 hours ahead, in UTC.
                var eventData = _eventService.GetEventsWithoutRights(new EventDataRequest { StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow.AddHours(24) });

                foreach (var item in eventData)
                {
                    foreach (var notifyItem in _notificationSettings.Items)
                    {
                        // Events without a start date are skipped for every item, since no due
                        // date can be derived.
                        if (!item.StartDate.HasValue) continue;

                        // The hash includes the settings key, so each reminder item for the same
                        // event gets its own hash and key.
                        var hash = item.Id.GetEntityHash(EntityTypes.Events, notifyItem.MessageSettingsKey);
                        var key = GetKey(hash, item.StartDate.Value);

                        // Duplicates are prevented only by this cache check. No repository lookup
                        // is made here.
                        if (!_cacheEventNotification.IsExists (key) )
                        {
                            // For a start at 14:00 and an interval of 60, the due date is 13:00.
                            var eventItem = new EventNotification {
                                Date = item.StartDate.Value.AddMinutes(-notifyItem.Interval),
                                EntityId = item.Id,
                                EntityType = EntityTypes.Events,
                                Hash = hash,
                                Key = notifyItem.MessageSettingsKey,
                                Status = EventNotificationStatus.None
                            };

                            _notificationService.AddEventNotifications(new List<EventNotification>() {
                                 eventItem
                            });

                            // The lifetime is 24 * 60 * 60 = 86400, which matches the 24-hour
                            // look-ahead if the cache counts seconds.
                            _cacheEventNotification.SetValue(key, eventItem, 24 * 60 * 60);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so events after the failing one wait for the next
                // run.
                _logger.LogError(e, $"Create event notifications error, {e} ");
            }
        }
    }
}
