namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Типы задач для проекта
    /// </summary>
    public sealed class ProjectFieldType
    {
        public long Id { get; set; }
        public long ProjectId { get; set; }
        public long AttributeId { get; set; }
    }
}
