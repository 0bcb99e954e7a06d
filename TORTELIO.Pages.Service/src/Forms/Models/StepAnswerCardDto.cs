/*
 * One answer to a step: a text preview, the raw JSON value and submission metadata.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class StepAnswerCardDto
{
    public string ValuePreview { get; init; }

    public JToken ValueRaw { get; init; }

    public SubmissionMetaDto Meta { get; init; }
}
