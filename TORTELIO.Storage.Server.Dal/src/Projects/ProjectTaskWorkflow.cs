namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Оч просто - один проект содержит типы задач, у каждого типа могут быть от в др типы(workflow)
    /// </summary>
    public sealed class ProjectTaskWorkflow
    {
        public long Id { get; set; }
        public long FromTypeId { get; set; }
        public long ToTypeId { get; set; }
        public long ProjectId { get; set; }
    }
}
