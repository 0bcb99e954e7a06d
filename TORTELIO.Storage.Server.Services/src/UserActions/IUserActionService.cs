using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;

namespace TORTELIO.Storage.Server.Services.UserActions
{
    /// <summary>
    /// Journal of what users did.
    /// </summary>
    public interface IUserActionService
    {
        /// <summary>
        /// Logs one action of the user; data is stored with it.
        /// </summary>
        void LogUserActions(long userId, UserActionType type, object data, string description, EntityTypes entityType = default);

        void Save(List<UserActionData> actions);
    }
}
