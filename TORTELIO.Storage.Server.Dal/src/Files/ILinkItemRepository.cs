/*
 * Contract for shared links. Links are saved, found by hash, uid or id, listed per user or per
 * entity, and deleted by hash, uid, id or entity.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Files
{
    public interface ILinkItemRepository
    {
        void DeleteByHash(string hash);

        LinkItem Save(LinkItem item);

        void DeleteLink(long[] ids, EntityTypes type);

        void Delete(long id);

        void DeleteLink(string uid, User user = null);

        /// <summary>
        /// Returns the ids of the given entities of one type that have links. The overload also
        /// limits the result to one user.
        /// </summary>
        List<long> GetSharedEntities(List<long> ids, EntityTypes entityType);

        List<long> GetSharedEntities(List<long> ids, EntityTypes entityType, long userId);

        LinkItem GetLinkByHash(string hash);

        LinkItem GetLink(string uid, AccessType? accessType = null);

        LinkItem GetLink(long id);

        List<LinkItem> GetLinks(long userId, EntityTypes? entityType = null);

        /// <summary>
        /// userId is nullable. lifeTimes limits the result to the listed link lifetime types.
        /// </summary>
        List<LinkItem> GetLinks(List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes);
    }
}
