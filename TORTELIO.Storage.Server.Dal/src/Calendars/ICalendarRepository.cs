/*
 * Calendar store contract. Calendars are fetched by id, uid, ids, user, user ids, or as a user's
 * main calendar. They are saved, deleted, activated, and have their uid, status or update mark
 * changed. Time zones, settings and view periods are also read and set here.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Calendars
{
    public interface ICalendarRepository
    {
        void ChangeCustomer(int customerId, long userId);

        void Updated(long id);

        void UpdateUid(long id, string uid);
        void UpdateStatus(List<long> ids, User user, CalendarStatus status);

        void Delete(long id);

        Calendar Get(long id);

        Calendar Get(string uid);

        Calendar GetMain(User user);

        List<Calendar> Get(List<long> ids);

        List<Calendar> Get(User user);

        List<Calendar> GetByUserIds(List<long> userIds);

        void Activate(List<long> ids, User user);
        Calendar Save(Calendar calendar);

        List<CalendarTimeZone> GetTimeZones();

        CalendarSettings GetSettings(long id, User user);

        void UpdateAllViewPeriods(long userId, int viewType);
    }
}
