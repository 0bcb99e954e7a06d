/*
 * Result of instantiation: the new form id, the template used, and the creation time as a string.
 */
using System;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class FormTemplateInstantiateResponse
{
    public Guid FormId { get; init; }
    public Guid TemplateId { get; init; }
    public string TemplateSlug { get; init; }
    public string CreatedAt { get; init; }
}
