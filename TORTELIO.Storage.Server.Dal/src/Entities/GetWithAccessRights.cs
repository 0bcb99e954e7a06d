using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Entities
{
    /// <summary>
    /// Base for queries that carry the requesting User; derived requests inherit it.
    /// </summary>
    public class GetWithAccessRights
    {
        /// <summary>
        /// Use UserId and CustomerId for get with only with access rights for user.
        /// If user is null UserId and CustomerId use for get with access rights for user and if user is not null use the same parameter from user object.
        /// </summary>
        public User User { get; set; }
    }
}
