/*
 * State of one file in an import batch: job id, file name, status string, resulting page id or
 * error message.
 */
namespace TORTELIO.Pages.Service.Imports;

public sealed class ImportBatchItemDto
{
    public Guid JobId { get; init; }

    public string FileName { get; init; }

    public string Status { get; init; }

    public Guid? PageId { get; init; }

    public string ErrorMessage { get; init; }
}
