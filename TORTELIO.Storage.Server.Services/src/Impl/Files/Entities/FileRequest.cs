/*
 * Names a file by id for a user; CheckAccessRights starts false and must be set explicitly.
 */
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Files.Entities
{
    public sealed class FileRequest
    {
        public long Id { get; set; }

        public Contracts.Models.User User { get; set; }

        public bool CheckAccessRights { get; set; } = false;
    }
}
