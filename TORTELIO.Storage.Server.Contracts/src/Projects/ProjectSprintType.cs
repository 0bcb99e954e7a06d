namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип спринта
    /// </summary>
    public enum ProjectSprintType
    {
        /// <summary>
        /// Backlog is 0, the default.
        /// </summary>
        Backlog = 0,
        Default = 1
    }
}
