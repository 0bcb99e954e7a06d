/*
 * Declares read marks of users on entities of one EntityTypes. Covers adding or removing one
 * user's mark, removing every user's mark on an entity, and listing a user's marks.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Reads
{
    public interface IUserReadRepository
    {
        void Add(long id, long userId, EntityTypes type);

        void Remove(long id, long userId, EntityTypes type);

        void Remove(long id, EntityTypes type);

        List<UserRead> Get(long userId, EntityTypes type);

        List<UserRead> Get(long userId);
    }
}
