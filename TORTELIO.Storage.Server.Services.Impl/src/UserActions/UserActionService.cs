/*
 * Records user actions in the journal. LogUserActions wraps one action, stamped with the current
 * UTC time, in a list and passes it to Save. Save fills each action's Json from its data object
 * before the repository stores the whole batch.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.UserActions;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Writes the journal of user actions; the data object of an action is stored as its JSON.
    /// </summary>
    public class UserActionService : IUserActionService
    {
        private readonly IUserActionRepository _userActionRepository;

        public UserActionService(IUserActionRepository userActionRepository)
        {
            _userActionRepository = userActionRepository;
        }

        /// <summary>
        /// When omitted, entityType takes the enum's zero value.
        /// </summary>
        public void LogUserActions(long userId, UserActionType type, object data, string description, EntityTypes entityType = default)
        {
            Save(new List<UserActionData>
            {
                new UserActionData
                {
                    UserId = userId,
                    Type = type,
                    Obj = data,
                    Description = description,
                    EntityType = entityType,
                    Date = DateTime.UtcNow
                }
            });
        }

        public void Save(List<UserActionData> actions)
        {
            // A Json that is already set is kept. Only a null Json is filled from Obj, and a null
            // Obj leaves Json null.
            foreach (var action in actions)
                action.Json ??= action.Obj == null ? null : JsonConvert.SerializeObject(action.Obj);

            _userActionRepository.Save(actions);
        }
    }
}
