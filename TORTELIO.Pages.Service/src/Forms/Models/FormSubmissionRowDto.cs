/*
 * One results row: submit id, submission time as a string, submitter, and Data mapping string keys
 * to raw JSON values.
 */
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormSubmissionRowDto
{
    public string SubmitId { get; init; }

    public string SubmittedAt { get; init; }

    public IDictionary<string, JToken> Data { get; init; }

    public FormSubmittedByDto SubmittedBy { get; init; }
}
