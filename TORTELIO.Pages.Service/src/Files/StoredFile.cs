/*
 * Metadata of a stored file: optional owner, public flag, path on disk, file name and content
 * type.
 */
namespace TORTELIO.Pages.Service.Files;

public sealed class StoredFile
{
    public string Id { get; init; }

    public long? OwnerId { get; init; }

    public bool IsPublic { get; init; }

    public string PhysicalPath { get; init; }

    public string FileName { get; init; }

    public string ContentType { get; init; }
}
