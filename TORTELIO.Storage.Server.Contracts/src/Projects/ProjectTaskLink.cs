/*
 * Typed link between two tasks in a project, held both as the FromId and ToId numbers and as From
 * and To task objects.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskLink
    {
        public long Id { get; set; }

        public long FromId { get; set; }

        public long ToId { get; set; }

        public ProjectTask From { get; set; }

        public ProjectTask To { get; set; }

        public long ProjectId { get; set; }

        public ProjectTaskLinkType Type { get; set; }
    }
}
