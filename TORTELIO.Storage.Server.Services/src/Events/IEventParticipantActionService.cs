/*
 * Declares participant-side saves for the acting User: an EventAttending response and a
 * SaveEventRequest.
 */
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface IEventParticipantActionService
    {
        EventAttending SaveAttending(EventAttending request, User user);
        EventDataModel SaveEvent(SaveEventRequest request, User user);
    }
}
