/*
 * Contract for a user's favorites by FavoriteTypes: adding or removing ids for a user, removing
 * ids for every user, clearing everything, and listing by type or in full.
 */
using TORTELIO.Storage.Server.Dal.Entities;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Favorites
{
    public interface IUserFavoriteRepository
    {
        void Add(long[] ids, long userId, FavoriteTypes type);

        void Remove(long[] ids, long userId, FavoriteTypes type);

        void Remove(List<long> ids, FavoriteTypes type);

        void RemoveAll(long userId);

        void RemoveAll(long userId, FavoriteTypes type);

        List<UserFavorite> Get(long userId, FavoriteTypes type);

        List<UserFavorite> Get(long userId);
    }
}
