namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Label that tasks of a project can carry (table ProjectLabels).
    /// </summary>
    public sealed class ProjectLabel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public long OwnerId { get; set; }

        public long ProjectId { get; set; }
    }
}
