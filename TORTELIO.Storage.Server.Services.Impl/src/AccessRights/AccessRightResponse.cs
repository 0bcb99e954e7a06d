using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
    /// <summary>
    /// Access rights of an entity, with the parent's rights kept separately in Parent.
    /// </summary>
    public sealed class AccessRightResponse: AccessRightCommonResponse {

        /// <summary>
        /// SharedLinks starts as an empty list, so HasRights can read it without meeting null
        /// unless a caller assigns null.
        /// </summary>
        public AccessRightResponse () {
            SharedLinks = new List<LinkItem>(0);
        }

        public AccessRightCommonResponse Parent { get; set; }

        /// <summary>
        /// Gets or sets the shared links.
        /// </summary>
        /// <value>The shared links.</value>
        public List<LinkItem> SharedLinks { get; set; }

        /// <summary>
        /// True when any role right, user right or shared link exists. The two inherited lists are
        /// not set here, so FastAny must handle null for them.
        /// </summary>
        public bool HasRights => RoleAccessRights.FastAny() || UserAccessRights.FastAny() || SharedLinks.FastAny();
    }

    /// <summary>
    /// The rights common to an entity and to its parent. OwnerId is null when no owner is set.
    /// </summary>
    public class AccessRightCommonResponse {

        /// <summary>
        /// Gets or sets the role access rights.
        /// </summary>
        /// <value>The role access rights.</value>
        public List<Dal.Entities.RoleAccessRight> RoleAccessRights { get; set; }

        /// <summary>
        /// Gets or sets the user access rights.
        /// </summary>
        /// <value>The user access rights.</value>
        public List<Dal.Entities.UserAccessRight> UserAccessRights { get; set; }

        /// <summary>
        /// Gets or sets the owner identifier.
        /// </summary>
        /// <value>The owner identifier.</value>
        public long? OwnerId { get; set; }
    }
}
