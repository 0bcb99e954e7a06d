/*
 * Per-key entry of FileLockContainer: the key, its run status and the task StartAsync started.
 */
using System.Threading.Tasks;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class FileLockTask
    {
        public string? Key { get; set; }

        public FileLockTaskStatus Status { get; set; }

        public Task? Task { get; set; }
    }
}
