/*
 * One named document field, with its value held as a string.
 */
namespace Bralanor.Search.Api.Host.Controllers.Entities;

public sealed class FieldDocumentData
{
    public string Name { get; set; }

    public string Value { get; set; }
}
