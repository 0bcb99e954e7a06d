using System.Threading.Channels;
using TORTELIO.Pages.Service.Imports;

namespace TORTELIO.Pages.Service.Impl.Imports;

/// <summary>
/// In-process queue of import job ids between the request that starts a job and the background
/// worker.
/// </summary>
public sealed class ImportJobQueue : IImportJobQueue
{
    private readonly Channel<Guid> _jobs = Channel.CreateUnbounded<Guid>();

    public void Enqueue(Guid jobId) => _jobs.Writer.TryWrite(jobId);

    public ValueTask<Guid> DequeueAsync(CancellationToken cancellationToken) => _jobs.Reader.ReadAsync(cancellationToken);
}
