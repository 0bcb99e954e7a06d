/*
 * Declares storing a stream as a file and getting back its id, opening a file by id, a per-user
 * read check on an opened file, and filtering file ids for one user.
 */
namespace TORTELIO.Pages.Service.Files;

public interface IStoredFileService
{
    /// <summary>
    /// The length is passed beside the stream, and uploaderId is nullable.
    /// </summary>
    Task<string> StoreAsync(
        Stream content,
        long length,
        string originalFileName,
        string contentType,
        bool isPublic,
        long? uploaderId,
        CancellationToken cancellationToken = default);

    Task<StoredFile> OpenAsync(string id, CancellationToken cancellationToken = default);

    Task<bool> CanReadAsync(StoredFile file, long userId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> FilterPublishableAsync(
        IReadOnlyCollection<string> fileIds,
        long userId,
        CancellationToken cancellationToken = default);
}
