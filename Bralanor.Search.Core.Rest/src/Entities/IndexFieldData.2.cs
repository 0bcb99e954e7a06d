/*
 * A name and value pair for one document field. The empty constructor lets both properties be set
 * afterwards, as object initializers and serializers do.
 */
namespace Bralanor.Search.Core.Rest.Entities
{
    public sealed class IndexFieldData
    {
        public IndexFieldData(string name, string value)
        {
            Name = name;
            Value = value;
        }
        
        public IndexFieldData()
        { }
        
        public string Name { get; set; }
        
        public string Value { get; set; } 
    }
}
