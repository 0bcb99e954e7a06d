using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Users;

namespace TORTELIO.Storage.Server.Services.Users
{
    /// <summary>
    /// Positions users hold, and their supervisors.
    /// </summary>
    public interface IUserPositionsService
    {
        /// <summary>
        /// The positions of each user, keyed by user id.
        /// </summary>
        Dictionary<long, List<UserPositionItem>> GetPositions(IEnumerable<long> userIds);

        /// <summary>
        /// Replaces the positions of the user with the given ones.
        /// </summary>
        void UpdatePositions(IEnumerable<UserPositionItem> positions, long userId);

        IEnumerable<UserPositionItem> List(IEnumerable<int> customerIds, int count, int offset, string like);

        int Count(IEnumerable<int> customerIds, string like);

        IEnumerable<CatalogValue> SupervizorList(IEnumerable<int> customerIds, int count, int offset, string like);

        int SupervizorListCount(IEnumerable<int> customerIds, string like);
    }
}
