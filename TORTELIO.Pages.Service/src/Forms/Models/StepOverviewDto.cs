/*
 * Per-step summary inside AnswersOverviewDto: title, type, order, deleted flag, block type and
 * answered count out of total submissions.
 */
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class StepOverviewDto
{
    public string StepId { get; init; }

    public string Title { get; init; }

    public string Type { get; init; }

    public bool Deleted { get; init; }

    public int Order { get; init; }

    public AnswerBlockType BlockType { get; init; }

    public int TotalSubmissions { get; init; }

    public int AnsweredCount { get; init; }
}
