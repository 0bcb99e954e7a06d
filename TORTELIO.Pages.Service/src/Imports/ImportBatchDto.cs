using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Imports;

/// <summary>
/// DTO do snapshot de um lote de importação consumido pelo frontend.
/// </summary>
public sealed class ImportBatchDto
{
    public string BatchId { get; init; }
    public string Status { get; init; }
    public IReadOnlyList<ImportBatchItemDto> Items { get; init; }
}
