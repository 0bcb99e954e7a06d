namespace TORTELIO.Pages.Service.Options;

/// <summary>
/// Limites de importação de páginas (zip HTML/Markdown).
/// </summary>
public sealed class PageImportOptions
{
    /// <summary>Teto de itens de um único lote multipart. Default 20.</summary>
    public int MaxBatchFiles { get; set; } = 20;

    /// <summary>Teto de entradas de um zip.</summary>
    public int MaxZipEntries { get; set; } = 2000;

    /// <summary>Teto de bytes descompactados acumulados (proteção anti-zip-bomb).</summary>
    public long MaxZipUncompressedBytes { get; set; } = 1073741824L; // 1 GiB

    /// <summary>Teto de páginas criadas por uma importação.</summary>
    public int MaxPages { get; set; } = 500;

    /// <summary>Teto de bytes acumulados de imagens no export.</summary>
    public long MaxExportImagesBytes { get; set; } = 67108864L; // 64 MiB
}
