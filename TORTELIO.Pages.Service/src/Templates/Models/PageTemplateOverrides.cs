/*
 * Overrides for page template instantiation, grouping a title, an icon, a cover override and a
 * settings override.
 */
namespace TORTELIO.Pages.Service.Templates.Models;

/// <summary>
/// User-editable fields after preview abstraction.
/// </summary>
public sealed class PageTemplateOverrides
{
    public string Title { get; set; }

    public string Icon { get; set; }

    public PageTemplateCoverOverride CoverPicture { get; set; }

    public PageTemplateSettingsOverride PageSettings { get; set; }
}

public sealed class PageTemplateCoverOverride
{
    public string Url { get; set; }
    public int? VerticalPosition { get; set; }
}

public sealed class PageTemplateSettingsOverride
{
    public string Font { get; set; }
    /// <summary>
    /// Unlike in PageSettingsDto, these flags are nullable, so each setting can be left unset in a
    /// request.
    /// </summary>
    public bool? SmallText { get; set; }
    public bool? FullWidth { get; set; }
    public bool? Lock { get; set; }
}
