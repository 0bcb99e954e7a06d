/*
 * Create input; every property is settable and every value-type setting is nullable, so an unsent
 * Order, time limit or flag stays null rather than zero or false.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class CreateFormRequest
{
    public string Name { get; set; }

    public string EditorConfig { get; set; }

    public string UiConfig { get; set; }

    public string Icon { get; set; }

    public Guid? ParentId { get; set; }

    public Guid? WorkspaceId { get; set; }

    public int? Order { get; set; }

    public bool? TimeLimitEnabled { get; set; }

    public int? TimeLimitSeconds { get; set; }

    public string PublicLang { get; set; }

    public bool? AuthRequired { get; set; }

    public bool? SingleSubmissionOnly { get; set; }
}
