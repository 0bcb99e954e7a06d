/*
 * Declares user reactions on entities. A user's reaction is added or removed on several entity
 * ids, and everything can be removed per user. A user's reactions can be read, and per-entity
 * counters can be read, calculated, or updated through UpdateMetrics.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Reactions
{
    public interface IUserReactionRepository
    {
        /// <summary>
        /// type is a plain int, not an enum, so the compiler does not restrict which reaction kinds
        /// are passed.
        /// </summary>
        void Add(long[] ids, long userId, EntityTypes entityType, int type);

        void UpdateMetrics(long[] ids, EntityTypes entityType, int type);

        void Remove(long[] ids, long userId, EntityTypes entityType);

        void Remove(List<long> ids, EntityTypes entityType);

        void RemoveAll(long userId);

        void RemoveAll(long userId, EntityTypes entityType);

        List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId);

        List<UserReaction> Get(long userId);

        List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType);

        List<UserReactionCounter> CalcMetrics(List<long> entityIds, EntityTypes entityType);
    }
}
