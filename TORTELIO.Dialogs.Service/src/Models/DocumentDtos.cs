namespace TORTELIO.Dialogs.Service.Models;

// Ссылки на документ: на чтение и на правку.
public sealed class DocumentLinks
{
    public string ReadUid { get; set; }

    public string EditUid { get; set; }
}

// Файл, загружаемый в папку чата в документах.
public sealed class DocumentUpload
{
    public long ChatId { get; set; }

    public string ChatTitle { get; set; }

    public long OwnerId { get; set; }

    public string FileName { get; set; }

    public string MimeType { get; set; }

    public Stream Content { get; set; }
}
