namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Статус задачи
    /// </summary>
    public enum ProjectTaskStatus
    {
        /// <summary>
        /// Нет статуса
        /// </summary>
        None = 1,
        /// <summary>
        /// Бэклог
        /// </summary>
        Backlog = 2,
        /// <summary>
        /// В работе
        /// </summary>
        InProgress = 4,
        /// <summary>
        /// В разработке
        /// </summary>
        Developing = 5,
        /// <summary>
        /// В тестировании
        /// </summary>
        Testing = 6,
        /// <summary>
        /// Проверяется
        /// </summary>
        Review = 50,
        /// <summary>
        /// Завершен
        /// </summary>
        Done = 100
    }
}
