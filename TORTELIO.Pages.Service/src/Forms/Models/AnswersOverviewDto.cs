/*
 * Per-form answer summary: total submissions, the include-deleted flag used and one overview per
 * step.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class AnswersOverviewDto
{
    public string FormId { get; init; }

    public bool IncludeDeleted { get; init; }

    public int TotalSubmissions { get; init; }

    public IReadOnlyList<StepOverviewDto> Steps { get; init; }
}
