namespace TORTELIO.Pages.Service.Templates.Models;

/// <summary>
/// Request body for instantiating a page template after preview abstraction.
/// </summary>
public sealed class PageTemplateInstantiateRequest
{
    /// <summary>
    /// Ids are strings here, not Guids, so their format is not checked when binding.
    /// </summary>
    public string WorkspaceId { get; set; }

    public string ParentId { get; set; }

    /// <summary>
    /// Nullable so that leaving it out can be told apart from an explicit false.
    /// </summary>
    public bool? InstantiateChildren { get; set; }

    public string Lang { get; set; }

    public PageTemplateOverrides Overrides { get; set; }
}
