/*
 * Defines a task attribute by id, name, ProjectAttributeValueType and a hash string.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskAttribute
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public ProjectAttributeValueType ValueType { get; set; }

        public string Hash { get; set; }
    }
}
