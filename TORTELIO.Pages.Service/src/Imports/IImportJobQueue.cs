/*
 * Queue of import job ids with a synchronous enqueue and an awaitable, cancellable dequeue.
 */
namespace TORTELIO.Pages.Service.Imports;

public interface IImportJobQueue
{
    void Enqueue(Guid jobId);

    ValueTask<Guid> DequeueAsync(CancellationToken cancellationToken);
}
