/*
 * Workflow entry pairing a from and a to type id within one project.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskWorkflow
    {
        public int Id { get; set; }

        public int FromTypeId { get; set; }

        public int ToTypeId { get; set; }

        public long ProjectId { get; set; }
    }
}
