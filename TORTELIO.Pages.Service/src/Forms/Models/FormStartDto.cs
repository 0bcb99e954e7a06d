/*
 * Reply to starting a public form: session id, deadline, time limit and access flags, every field
 * nullable.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormStartDto
{
    public Guid? SessionId { get; init; }

    public DateTime? Deadline { get; init; }

    public int? TimeLimitSeconds { get; init; }

    public bool? AuthRequired { get; init; }

    public bool? SingleSubmissionOnly { get; init; }

    public bool? AlreadySubmitted { get; init; }
}
