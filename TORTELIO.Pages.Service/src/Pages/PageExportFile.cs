namespace TORTELIO.Pages.Service.Pages;

/// <summary>Resultado de export de página para download.</summary>
public sealed class PageExportFile
{
    public string FileName { get; init; }
    public string ContentType { get; init; }
    public byte[] Content { get; init; }
}
