/*
 * Metadata of a submission behind an answer card: ids, time and reason as strings, and the user.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class SubmissionMetaDto
{
    public string SubmitId { get; init; }

    public string SubmittedAt { get; init; }

    public string SubmitReason { get; init; }

    public string SessionId { get; init; }

    public SubmissionUserDto User { get; init; }
}
