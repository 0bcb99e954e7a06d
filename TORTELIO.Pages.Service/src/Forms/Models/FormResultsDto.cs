/*
 * Results table: column definitions plus one row per submission.
 */
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormResultsDto
{
    public IReadOnlyList<FormResultsColumnDto> Columns { get; init; }

    public IReadOnlyList<FormSubmissionRowDto> Rows { get; init; }
}
