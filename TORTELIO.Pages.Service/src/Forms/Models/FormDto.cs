/*
 * Form as returned to clients, with Newtonsoft attributes renaming two flags in JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormDto
{
    public Guid Id { get; init; }

    public long? UserId { get; init; }

    public string Name { get; init; }

    public string EditorConfig { get; init; }

    public string UiConfig { get; init; }

    public int Order { get; init; }

    public string Icon { get; init; }

    public Guid? ParentId { get; init; }

    public Guid? WorkspaceId { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public DateTime? PublishedAt { get; init; }

    /// <summary>
    /// Serialized under the JSON name "deleted" instead of the property name.
    /// </summary>
    [JsonProperty("deleted")]
    public bool IsDeleted { get; init; }

    public DateTime? DeletedAt { get; init; }

    /// <summary>
    /// Serialized under the JSON name "public".
    /// </summary>
    [JsonProperty("public")]
    public bool IsPublic { get; init; }

    public int SubmitCount { get; init; }

    /// <summary>
    /// Read-only alias of SubmitCount; Newtonsoft writes both, so a form with 7 submissions shows 7
    /// under each name.
    /// </summary>
    public int ResponsesCount => SubmitCount;

    public bool TimeLimitEnabled { get; init; }

    /// <summary>
    /// Nullable while TimeLimitEnabled is not, so the flag can be set with no seconds value.
    /// </summary>
    public int? TimeLimitSeconds { get; init; }

    public string PublicLang { get; init; }

    public bool AuthRequired { get; init; }

    public bool SingleSubmissionOnly { get; init; }
}
