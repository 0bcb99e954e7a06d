/*
 * Name/value pair for one document field; the parameterless constructor allows object-initializer
 * creation.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public sealed class IndexFieldData
{
    public IndexFieldData(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public IndexFieldData()
    {
    }

    public string Name { get; set; }
    public string Value { get; set; }
}
