/*
 * What a visitor, signed in or not, receives for a public form: UI config, time limit and access
 * flags, attempt status and language, all optional.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class PublicFormDto
{
    public string UiConfig { get; init; }

    public bool? TimeLimitEnabled { get; init; }

    public int? TimeLimitSeconds { get; init; }

    public bool? AuthRequired { get; init; }

    public bool? SingleSubmissionOnly { get; init; }

    public bool? AlreadySubmitted { get; init; }

    public string AttemptStatus { get; init; }

    public string Lang { get; init; }
}
