namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Статус спринта
    /// </summary>
    public enum ProjectSprintStatus
    {
        /// <summary>
        /// None is 0, a sprint not yet started.
        /// </summary>
        None = 0,
        Start = 1,
        End = 2
    }
}
