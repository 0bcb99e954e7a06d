/*
 * Value of one attribute on one task, matched by TaskId and AttributeId; the value is kept as
 * text, with its ValueType and name stored alongside.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskAttributeValue
    {
        public long Id { get; set; }

        public long TaskId { get; set; }

        public long AttributeId { get; set; }

        public string Value { get; set; }

        public ProjectAttributeValueType ValueType { get; set; }

        public string Name { get; set; }
    }
}
