/*
 * Holds a directory restore action: a task id, the directory being restored and the directory it
 * goes to in ToDirectory.
 */
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class RestoreDirectoryUserActionJson : UserActionJsonBase
    {
        public long TaskId { get; set; } = 0;

        public DocumentDirectory ToDirectory { get; set; } = null;

        public DocumentDirectory Directory { get; set; } = null;
    }
}
