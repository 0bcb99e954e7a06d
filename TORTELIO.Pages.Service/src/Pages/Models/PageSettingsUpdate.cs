/*
 * Settings patch. SettingsPresent separates an omitted object from one sent as null.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageSettingsUpdate
{

    public JObject Settings { get; init; }
    public bool SettingsPresent { get; init; }
}
