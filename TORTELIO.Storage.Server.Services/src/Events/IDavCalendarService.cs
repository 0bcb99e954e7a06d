/*
 * Declares the calendar side of a CalDAV server. It lists and creates calendars as ICalendarInfo,
 * queries calendar objects by uid, filter or deletion time, saves and deletes them, and converts
 * between ICS data and events. Several query members return IQueryable, which callers can compose
 * further before enumerating it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalDav.Server.Contracts;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Events
{
    public interface IDavCalendarService
    {
        SaveEventRequest GetRequestFromIcs(Stream ics, User user);

        string GetIcs(long eventId);

        IQueryable<ICalendarInfo> GetCalendars(User user);

        ICalendarInfo GetCalendarById(string id, User user);

        ICalendarInfo CreateCalendar(Calendar calendar, User user);

        /// <summary>
        /// Returns a Tuple of a string and a DateTime for the saved CalendarDav.
        /// </summary>
        Tuple<string, DateTime> Save(string id, CalendarDav dav, User user, ApiContext context);

        List<ICalendarObject> GetObjectByUid(string calendarId, string uid, User user);

        IQueryable<ICalendarObject> GetObjectsByFilter(ICalendarInfo calendar, FilterDav filter, User user);

        /// <summary>
        /// time is a long rather than a DateTime.
        /// </summary>
        List<EventDeleted> GetDeletedObjects(ICalendarInfo calendar, long time, User user);

        IQueryable<ICalendarObject> GetObjects(ICalendarInfo calendar, User user);

        void DeleteObject(string calendarId, string uid, User user, ApiContext context);

        /// <summary>
        /// Takes an ownerId instead of a User, unlike the other lookups here.
        /// </summary>
        List<ICalendarObject> GetObject(string uid, long ownerId);
    }
}
