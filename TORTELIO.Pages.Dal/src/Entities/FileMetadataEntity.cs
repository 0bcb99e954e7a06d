/*
 * Mutable property bag for one stored file's metadata; IsPublic starts false and SizeBytes may be
 * null, while the default! initializers leave those strings null until set.
 */
namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Metadata row of a stored file.
    /// </summary>
    public sealed class FileMetadataEntity
    {
        public string Id { get; set; }
        public string FileName { get; set; } = default!;
        public string ContentType { get; set; } = default!;
        public bool IsPublic { get; set; }
        public string StoredFileName { get; set; } = default!;
        public string Namespace { get; set; } = default!;
        public string RelativePath { get; set; }
        public long? SizeBytes { get; set; }
    }
}
