namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Default is 0, meaning standard statuses are used.
    /// </summary>
    public enum ProjectFlags
    {
        Default = 0,
        /// <summary>
        /// Использовать кастомные статусы вместо стандартных
        /// </summary>
        UseCustomStatus = 1
    }
}
