/*
 * Declares reads over a form's submissions on behalf of an acting user: raw JSON records, a
 * column-and-row table, a per-step overview and one step's answers, plus deleting one submission.
 */
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms;

public interface IFormResultsService
{
    Task<IReadOnlyList<JObject>> GetRawDataAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default);

    Task<FormResultsDto> GetResultsAsync(
        Guid formId,
        bool includeDeleted,
        long actorId,
        CancellationToken cancellationToken = default);

    Task DeleteSubmissionAsync(
        Guid formId,
        Guid submissionId,
        long actorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned AnswersOverviewDto echoes this flag in its own IncludeDeleted field.
    /// </summary>
    Task<AnswersOverviewDto> GetAnswersOverviewAsync(
        Guid formId,
        bool includeDeleted,
        long actorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// stepId is a string, matching StepId on the step DTOs, while the form id is a Guid.
    /// </summary>
    Task<StepAnswersDto> GetStepAnswersAsync(
        Guid formId,
        string stepId,
        bool includeDeleted,
        long actorId,
        CancellationToken cancellationToken = default);
}
