/*
 * Contract for saving groups and reading them by customer or by a list of ids.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Groups
{
    public interface IGroupRepository
    {
        GroupEntity Save(GroupEntity item);

        List<GroupEntity> Get(int customerId);

        List<GroupEntity> Get(List<long> ids);
    }
}
