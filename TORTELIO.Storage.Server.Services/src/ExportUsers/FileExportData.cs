/*
 * Describes one file to export by id, version, folder, title, author text, comment, length and
 * optional user id. ToString gives a short form; for Id 5 and Title report it returns
 * Id:5;Title:report.
 */
namespace TORTELIO.Storage.Server.Services.ExportUsers
{
    public sealed class FileExportData
    {
        public long Id { get; set; }

        public long Version { get; set; }

        public bool IsFavorite { get; set; }

        public long FolderId { get; set; }

        public string Title { get; set; }

        public string CreateBy { get; set; }

        public string Comment { get; set; }

        public long Length { get; set; }

        public long? UserId { get; set; }

        public override string ToString()
        {
            return $"Id:{Id};Title:{Title}";
        }
    }
}
