namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    /// <summary>
    /// Folder read for export; CreateBy is the owner's id in the export source.
    /// </summary>
    public class ExportFolderInfo
    {
        public long Id { get; set; }

        public long ParentId { get; set; }

        public string Title { get; set; }

        public int FolderType { get; set; }

        public bool IsFavorite { get; set; }

        public string CreateBy { get; set; }
    }
}
