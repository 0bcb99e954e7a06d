/*
 * Instantiate request with an optional workspace, a language and name and icon overrides.
 */
using System;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class FormTemplateInstantiateRequest
{
    public Guid? WorkspaceId { get; set; }
    public string Lang { get; set; }
    public FormTemplateOverrides Overrides { get; set; }
}
