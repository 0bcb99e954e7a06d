namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Типы задач
    /// </summary>
    public enum EProjectTaskType
    {
        /// <summary>
        /// Пользовательский тип
        /// </summary>
        Custom = 0,
        /// <summary>
        /// Эпик
        /// </summary>
        Epic = 1,
        /// <summary>
        /// Ведущая задача
        /// </summary>
        LeadTask = 2,
        /// <summary>
        /// Задача
        /// </summary>
        Task = 3,
        /// <summary>
        /// Ошибка
        /// </summary>
        Bug = 4,
        /// <summary>
        /// Подзадача
        /// </summary>
        SubTask = 5,
        /// <summary>
        /// Milestone
        /// </summary>
        Milestone = 6,
        /// <summary>
        /// Понять как улучшить
        /// </summary>
        Improvement = 7,
        /// <summary>
        /// Создать новое
        /// </summary>
        Innovation = 8
    }
}
