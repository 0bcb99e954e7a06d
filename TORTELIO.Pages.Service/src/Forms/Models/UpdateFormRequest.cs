/*
 * Update input; IconPresent is a separate flag beside Icon, and each nullable setting can be left
 * null.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class UpdateFormRequest
{
    public string Name { get; init; }

    public string EditorConfig { get; init; }

    public string UiConfig { get; init; }

    public string Icon { get; init; }

    public bool IconPresent { get; init; }

    public bool? TimeLimitEnabled { get; init; }

    public int? TimeLimitSeconds { get; init; }

    public bool? AuthRequired { get; init; }

    public bool? SingleSubmissionOnly { get; init; }
}
