/*
 * Holds the directory entity affected by a directory-deletion user action, on top of the shared
 * user action base.
 */
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DeleteDirectoryUserActionJson: UserActionJsonBase
    {
        public DocumentDirectory Directory { get; set; }
    }
}
