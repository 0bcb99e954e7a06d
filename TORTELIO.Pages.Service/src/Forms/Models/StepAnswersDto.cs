/*
 * All answers to one step: step details, block type, total submissions against how many answered,
 * answer cards and chart buckets.
 */
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class StepAnswersDto
{
    public string FormId { get; init; }

    public string StepId { get; init; }

    public string Title { get; init; }

    public string Type { get; init; }

    public bool Deleted { get; init; }

    public AnswerBlockType BlockType { get; init; }

    public int TotalSubmissions { get; init; }

    public int AnsweredCount { get; init; }

    public IReadOnlyList<StepAnswerCardDto> Cards { get; init; }

    public IReadOnlyList<ChartBucketDto> Buckets { get; init; }
}
