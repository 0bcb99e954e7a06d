namespace TORTELIO.Storage.Server.Contracts.UserTasks
{
    /// <summary>
    /// Статус задачи
    /// </summary>
    public enum UserTaskStatus
    {
        /// <summary>
        /// Статус при неудачном создании задачи.
        /// </summary>
        Canceled = -2, 
        /// <summary>
        /// Ошибка в задаче.
        /// </summary>
        Error = -1, 
        /// <summary>
        /// Задача не инициализировано. Создана только запись в БД.
        /// </summary>
        Unknown,
        /// <summary>
        /// Создана в очереди. Может создаться задание "не обрабатывается", если очередь занята.
        /// </summary>
        Register, 
        /// <summary>
        /// Задача стартовала. 
        /// </summary>
        Start,
        /// <summary>
        /// Задача выполнена!
        /// </summary>
        Done,

        Pending = Register,
        Run = Start,
        Active = Start,
        InProcess = Start,
        InProgress = Start,
        IsRunning = Start,
        Started = Start,
        Complete = Done,
        Completed = Done,
        IsCompleted = Done,
        Success = Done,
        ActionCompleted = Done,
        Fail = Error,
        Failed = Error
    }
}
