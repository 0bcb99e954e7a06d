/*
 * Value of one attribute for one task, stored as a string whatever the attribute's ValueType.
 */
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Значения аттрибутов задач
    /// </summary>
    public sealed class ProjectTaskAttributeValue
    {
        public long Id { get; set; }
        public long TaskId { get; set; }
        public long AttributeId { get; set; }
        public string Value { get; set; }
    }
}
