/*
 * Restores calendar entries from a message and skips any whose external id is already stored. A
 * recurring series is saved with its materials. A single event is saved as its details followed by
 * the event itself.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Server.Processing.Handlers.Calendars
{
    public sealed class SaveRestoreCalendarsMessageHandler : IMessageHandler<SaveRestoreCalendarsMessage>
    {
        private readonly ICalendarRepository _calendarRepository;
        private readonly IEventRepository _eventRepository;

        public SaveRestoreCalendarsMessageHandler(ICalendarRepository calendarRepository,IEventRepository eventRepository)
        {
            _calendarRepository = calendarRepository;
            _eventRepository = eventRepository;
        }

        public void Handle(SaveRestoreCalendarsMessage message)
        {
            
            if (message.Recurring != null)
            {
                if (_eventRepository.IsExists(message.Recurring.ExternalId))
                {
                    // Returning here also skips the single-event part below, so a message whose
                    // recurring item already exists stores nothing at all.
                    return;
                }
                _eventRepository.Save(message.Recurring);
                
                foreach (var material in message.Materials)
                {
                    _eventRepository.AddMaterial(material, message.Recurring.Id);
                }
            }
            
            if (message.Event != null)
            {
                if (_eventRepository.IsExists(message.Event.Details.ExternalId))
                {
                    return;
                }
                // Details are saved before the event, and the materials are attached to
                // Details.Id, not to an id of the event itself.
                _eventRepository.Save(message.Event.Details);
                _eventRepository.Save(message.Event);
                // If both parts are present and new, the same materials are added once for each
                // part.
                foreach (var material in message.Materials)
                {
                    _eventRepository.AddMaterial(material, message.Event.Details.Id);
                }
            }
        }
    }
}
