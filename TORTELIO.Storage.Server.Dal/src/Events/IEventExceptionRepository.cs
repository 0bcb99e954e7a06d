/*
 * Contract for exceptions to recurring events: saving one, reading them by recurring ids or detail
 * ids, and deleting them by recurring id.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventExceptionRepository
    {
        EventException Save(EventException data);

        List<EventException> GetByRecurringIds(List<long> ids);

        List<EventException> GetByDetailIds(List<long> ids);

        void Delete(long recurringId);
    }
}
