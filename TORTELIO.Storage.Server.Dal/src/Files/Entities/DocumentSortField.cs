namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    /// <summary>
    /// Field a document list is sorted by; requests name it as text (GetDocument.SortField).
    /// </summary>
    public enum DocumentSortField
    {
        Date,
        DateCreated,
        DateModified,
        Ext,
        Id,
        MimeType,
        Name,
        Owner,
        OwnerName,
        Size,
        Timestamp,
        Title,
        Type,
    }
}
