/*
 * Contract for reading an event's recurrence rule by event id and saving it.
 */
using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventRecurringRepository
    {
        EventRecurring Get(long eventId);

        EventRecurring Save(EventRecurring data);
    }
}
