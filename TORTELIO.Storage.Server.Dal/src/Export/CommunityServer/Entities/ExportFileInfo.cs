/*
 * Describes one exported file with long ids, a version and a length; UserId is the only nullable
 * member.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public class ExportFileInfo
    {
        public long Id { get; set; }

        public long FolderId { get; set; }

        public long Version { get; set; }

        public string Title { get; set; }

        public string CreateBy { set; get; }

        public string Comment { get; set; }

        public bool IsFavorite { get; set; }

        public long? UserId { get; set; }

        public long Length { get; set; }

        /// <summary>
        /// Yields text like "Title:a.txt;Id5", with no separator between "Id" and its value.
        /// </summary>
        public override string ToString()
        {
            return $"Title:{Title};Id{Id}";
        }
    }
}
