/*
 * Holds a share action as three lists of name and id pairs: roles, users and entities.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class EntityShareUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Each list is null, not empty, until assigned, so readers must null-check before
        /// iterating.
        /// </summary>
        public List<UserActionEntity> Roles { get; set; } = null;

        public List<UserActionEntity> Users { get; set; } = null;

        public List<UserActionEntity> Entities { get; set; } = null;
    }
}
