/*
 * Copies a calendar's events into another calendar by publishing one save message for each event
 * that does not already exist. Handle reads single events and recurring definitions from the
 * source calendar, within ten years either side of now, and derives a restore key for each one. It
 * skips any item whose key IsExists reports. The remaining copies have their ids zeroed, are
 * pointed at the target calendar and are published as SaveRestoreCalendarsMessage, so the actual
 * writes happen in whichever handler consumes that message.
 */
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Server.Processing.Handlers.Calendars
{
    public sealed class RestoreCalendarsMessage
    {
        public long FromCalendarId { get; set; }
        public long ToCalendarId { get; set; }
    }

    public sealed class RestoreCalendarsMessageHandler : IMessageHandler<RestoreCalendarsMessage>
    {
        private readonly ICalendarRepository _calendarRepository;
        private readonly IEventRepository _eventRepository;
        private readonly ISimpleBus _simpleBus;

        public RestoreCalendarsMessageHandler(ICalendarRepository calendarRepository, IEventRepository eventRepository, ISimpleBus simpleBus)
        {
            _calendarRepository = calendarRepository;
            _eventRepository = eventRepository;
            _simpleBus = simpleBus;
        }

        public void Handle(RestoreCalendarsMessage message)
        {
            // One request, with only the source calendar in CalendarIds, drives both the
            // single-event query and the recurring query. Events outside the window from now minus
            // ten years to now plus ten years are not copied.
            var request = new EventDataRequest
            {
                CalendarIds = new List<long>() { message.FromCalendarId },
                StartDate = DateTime.UtcNow.AddYears(-10),
                EndDate = DateTime.UtcNow.AddYears(10),
            };

            var events = _eventRepository.Get(request);
            foreach (var item in events)
            {
                var details = item.Details;
                // The key falls back to "re_" plus the source detail id, so detail 42 with no
                // ExternalId gets "re_42". The same key is what IsExists is asked about and what
                // is written into the copy's ExternalId below.
                var exIndex = $"re_{details.Id}";
                if (!string.IsNullOrEmpty(details.ExternalId))
                    exIndex = details.ExternalId;
                if (!_eventRepository.IsExists(exIndex))
                {
                    // Participants and materials are fetched by details.Id before it is zeroed
                    // below. After the reset, the lookup would use 0.
                    var participants = _eventRepository.GetParticipants(details.Id);
                    var materials = _eventRepository.GetMaterials(details.Id);
                    // Zeroing the participant, detail, event and single ids leaves the published
                    // copy with no ids from the source rows.
                    participants.ForEach(x => x.Id = 0);
                    details.Id = 0;
                    item.Id = 0;
                    item.SingleId = 0;
                    details.CalendarId = message.ToCalendarId;
                    details.ExternalId = exIndex;
                    details.Participants = participants;
                    
                    _simpleBus.Publish(new SaveRestoreCalendarsMessage
                    {
                        ToCalendarId = message.ToCalendarId,
                        Event = item,
                        Materials = materials
                    });
                }
            }

            var recurring = _eventRepository.GetRecurring(request);
            foreach (var item in recurring)
            {
                // Recurring items use their own Id for the "re_" key and for the participant and
                // material lookups, again before that Id is zeroed.
                var exIndex = $"re_{item.Id}";
                if (!string.IsNullOrEmpty(item.ExternalId))
                    exIndex = item.ExternalId;
                if (!_eventRepository.IsExists(exIndex))
                {
                    var participants2 = _eventRepository.GetParticipants(item.Id);
                    var materials = _eventRepository.GetMaterials(item.Id);
                    participants2.ForEach(x => x.Id = 0);
                    item.Id = 0;
                    item.Recurring.Id = 0;
                    item.CalendarId = message.ToCalendarId;
                    item.ExternalId = exIndex;
                    item.Participants = participants2;

                    _simpleBus.Publish(new SaveRestoreCalendarsMessage
                    {
                        ToCalendarId = message.ToCalendarId,
                        Recurring = item,
                        Materials = materials
                    });
                }
            }
        }
    }

    /// <summary>
    /// Carries one copied item to the saving side. The first loop fills Event, the second loop
    /// fills Recurring, and Materials holds the ids read for the source item.
    /// </summary>
    public sealed class SaveRestoreCalendarsMessage
    {
        public long ToCalendarId { get; set; }

        public Event Event { get; set; }

        public EventDetail Recurring { get; set; }

        public List<long> Materials { get; set; }
    }
}
