using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// What a user does to an event with its participants in mind: a saved event with participants
    /// sends them the invitation, an answer is stored as the user's attendance.
    /// </summary>
    public sealed class EventParticipantActionService : IEventParticipantActionService
    {
        private readonly IEventService _eventService;
        private readonly IEventInvitationService _eventInvitationService;

        public EventParticipantActionService(IEventService eventService, IEventInvitationService eventInvitationService)
        {
            _eventService = eventService;
            _eventInvitationService = eventInvitationService;
        }

        public EventAttending SaveAttending(EventAttending request, User user)
        {
            return _eventService.SaveAttending(request, user);
        }

        public EventDataModel SaveEvent(SaveEventRequest request, User user)
        {
            request.User = user;
            var result = _eventService.Save(request);
            if (request.SaveType != EventSaveType.DoNotSaveParticipants && request.Event.Details.Participants.FastAny())
            {
                _eventInvitationService.SendInvite(user, request.Event);
            }

            return result;
        }
    }
}
