/*
 * Contract for a user's event categories: saving them, reading one or all, deleting one, and a
 * Copy operation that takes a User.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventCategoryRepository
    {
        EventCategory Save(EventCategory data);

        List<EventCategory> Get(long userId);

        EventCategory Get(long id, long userId);

        void Delete(long categoryId, long userId);

        void Copy(User user);
    }
}
