namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Values start at 1, so 0 matches no activity. Each change kind has its own number, and the
    /// stored numbers must be kept.
    /// </summary>
    public enum ProjectTaskActivityType
    {
        /// <summary>
        /// Комментарий
        /// </summary>
        Comment = 1,
        /// <summary>
        /// История
        /// </summary>
        History = 2,
        /// <summary>
        /// Изменение статуса
        /// </summary>
        ChangeStatus = 3,
        /// <summary>
        /// Изменение описания задачи
        /// </summary>
        ChangeTask = 4,
        /// <summary>
        /// Добавление медиафайла
        /// </summary>
        UploadAttachments = 5,
        /// <summary>
        /// Удаление медиафайла
        /// </summary>
        DeleteAttachments = 6,
        /// <summary>
        /// Создание задачи
        /// </summary>
        AddTask = 7,
        /// <summary>
        /// Изменение автора
        /// </summary>
        AssignTask = 8,
        /// <summary>
        /// Добавление связи
        /// </summary>
        AddLink = 9,
        /// <summary>
        /// Удаление связи
        /// </summary>
        RemoveLink = 10,

        Status = ChangeStatus,
        Issue = AddTask,
        Assign = AssignTask,
        Change = ChangeTask
    }
}
