namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Связи между задачами, отражаем только outlinks связи, т.е входящие связи могут менять только
    /// при создании/удалении этой связи, но не из тасков...
    /// </summary>
    public sealed class ProjectTaskLink
    {
        public long Id { get; set; }

        /// <summary>
        /// Stored on the task it leaves from; ToId is the target task.
        /// </summary>
        public long FromId { get; set; }
        public long ToId { get; set; }
        public ProjectTaskLinkType Type { get; set; }
    }

    public enum ProjectTaskLinkType
    {
        Default = 0,
        /// <summary>
        /// Zero is Default, so a link whose type was never set reads as a plain link.
        /// </summary>
        BlockedBy = 1
    }

}
