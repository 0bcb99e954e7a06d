/*
 * Optional name and icon overrides sent when a form template is instantiated.
 */
namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class FormTemplateOverrides
{
    public string Name { get; set; }
    public string Icon { get; set; }
}
