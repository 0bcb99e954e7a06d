/*
 * Declares event operations: queries with and without rights checks, busy checks, saving events
 * and EventException records, moving an event to another calendar or owner, categories, attached
 * materials and attendance. The using alias pins EventException to the Dal.Events type, so the
 * name is unambiguous among the imported namespaces.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using EventException = TORTELIO.Storage.Server.Dal.Events.EventException;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface IEventService
    {
        List<IsBusyResponseItem> CheckIsBusy(IsBusyRequest request);

        EventDataModel GetSingleEventWithoutRights(long id);

        List<EventDataModel> GetEventsWithoutRights(EventDataRequest request);

        void ChangeCalendar(long calendarId, long eventId, User user);

        void ChangeOwner(long userId, long eventId, User user);

        /// <summary>
        /// accessType defaults to AccessType.None when omitted.
        /// </summary>
        bool HasRights(long eventId, User user, AccessType accessType = AccessType.None);

        EventException Save(EventExceptionModel data, User user);

        List<EventDataModel> Get(GetEventRequest request);

        void CopyPattern(User user);

        List<EventCategoryDataModel> GetCategories(GetEventRequest request);

        EventCategoryDataModel SaveCategory(EventCategory category);

        /// <summary>
        /// Takes no User parameter, unlike the other Save overload, which returns an
        /// EventException.
        /// </summary>
        EventDataModel Save(SaveEventRequest request);

        void Delete(long eventId, User user, ApiContext context);

        void DeleteCategory(long id, User user);

        void AddMaterial(AddEventMaterialModelRequest request);

        void RemoveMaterial(AddEventMaterialModelRequest request);

        List<DocumentDataModel> GetMaterials(GetEventRequest request);

        EventAttending SaveAttending(EventAttending eventAttending, User user);
    }
}
