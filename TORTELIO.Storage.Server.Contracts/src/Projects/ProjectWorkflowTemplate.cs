/*
 * Same pairs as ProjectTaskWorkflow, but keyed by an int ProjectType instead of a project id.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectWorkflowTemplate
    {
        public int Id { get; set; }

        public int FromTypeId { get; set; }

        public int ToTypeId { get; set; }

        public int ProjectType { get; set; }
    }
}
