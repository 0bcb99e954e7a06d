/*
 * Maps a CalDAV EventDav, given the target Calendar and the acting User, into a SaveEventRequest.
 * IEventService.Save and IEventParticipantActionService.SaveEvent take that same request type.
 */
using CalDav.Server.Contracts.Components;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface ICalDavMapperService
    {
        SaveEventRequest MapEvent(EventDav dav, Calendar calendar, User user);
    }
}
