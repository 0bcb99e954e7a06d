/*
 * Page display settings. The three bool flags default to false when unset.
 */
namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageSettingsDto
{
    public string Font { get; init; }

    public bool SmallText { get; init; }

    public bool FullWidth { get; init; }

    public bool Lock { get; init; }
}
