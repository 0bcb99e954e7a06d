namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Workflow граф для этого типа проектов
    /// </summary>
    public sealed class ProjectWorkflowTemplate
    {
        public long Id { get; set; }
        public long FromTypeId { get; set; }
        public long ToTypeId { get; set; }
        /// <summary>
        /// Holds a ProjectType value as an int.
        /// </summary>
        public int ProjectType { get; set; }
    }
}
