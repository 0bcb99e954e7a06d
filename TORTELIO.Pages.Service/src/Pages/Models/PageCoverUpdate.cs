/*
 * Partial cover update. Each Present flag separates a field that was omitted from one sent as
 * null.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageCoverUpdate
{
    public string Url { get; init; }
    public bool UrlPresent { get; init; }
    public JToken VerticalPosition { get; init; }
    public bool VerticalPositionPresent { get; init; }

}
