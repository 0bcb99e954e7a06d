/*
 * Declares user positions: adding and updating them, listing all or those of one or several users,
 * deleting by ids, and giving several users one manager id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Users
{
    public interface IUserPositionsRepository
    {
        IEnumerable<UserPositionItem> Add(IEnumerable<UserPositionItem> positions);

        IEnumerable<UserPositionItem> AllPositions();

        void Delete(IEnumerable<long> ids);

        IEnumerable<UserPositionItem> GetByUser(long userId);

        IEnumerable<UserPositionItem> GetByUser(List<long> userIds);

        UserPositionItem Update(UserPositionItem position);

        void UpdateManager(IEnumerable<long> userIds, long managerId);
    }
}
