namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Типы связей между задачами
    /// </summary>
    public enum ProjectTaskLinkType
    {
        /// <summary>
        /// Связан
        /// </summary>
        Relates = 0,
        /// <summary>
        /// Заблокирован
        /// </summary>
        BlockedBy = 1,
        /// <summary>
        /// Блокирует
        /// </summary>
        Blocks = 2,
        /// <summary>
        /// Дубликат
        /// </summary>
        Duplicates = 3,
        /// <summary>
        /// Блокируется вручную
        /// </summary>
        StartWith = 4,
        /// <summary>
        /// Закончить вручную
        /// </summary>
        FinishWith = 5
    }
}
