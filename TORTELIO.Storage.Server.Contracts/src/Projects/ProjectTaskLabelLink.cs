/*
 * Links a label to an entity identified by the pair EntityId and EntityType.
 */
namespace TORTELIO.Storage.Server.Contracts.Projects
{
    public sealed class ProjectTaskLabelLink
    {
        public long Id { get; set; }

        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public long LabelId { get; set; }
    }
}
