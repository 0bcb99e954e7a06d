/*
 * Declares calendar operations: lookup by uid or by ids, listing the calendars available to a
 * User, saving, deleting, clearing and sharing calendars, rights checks, time zones, and
 * view-period updates. DeleteCalendar requires an ApiContext. On Clear the ApiContext is optional
 * and defaults to null.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface ICalendarService
    {
        void ShareEntity(ShareEntityRequest request);

        Calendar Get(string uid);

        Dictionary<long, Calendar> GetAvailableCalendars(User user);

        Calendar Save(Calendar calendar, User user);

        void DeleteCalendar(long id, User user, ApiContext context);

        void Clear(Calendar calendar, User user, ApiContext context = null);

        List<CalendarModel> GetCalendars(User user);

        Calendar AddMainCalendar(User currentUser);

        bool HasRightsCalendar(long calendarId, User user, AccessType accessType);

        /// <summary>
        /// Overload of the rights check above that takes a loaded Calendar instead of its id.
        /// </summary>
        bool HasRightsCalendar(Calendar calendar, User user, AccessType accessType);

        void UpdateAllCalendarsViewPeriod(User user, CalendarViewPeriod viewPeriod);

        List<CalendarTimeZone> GetTimeZones();

        Calendar GetMain(User user);

        List<Calendar> GetByIds(IEnumerable<long> ids);
    }
}
