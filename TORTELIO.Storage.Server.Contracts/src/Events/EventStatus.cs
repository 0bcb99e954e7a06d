namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// Deleted is -1. None is 0 and means created.
    /// </summary>
    public enum EventStatus
    {
        Deleted = -1,
        /// <summary>
        /// Создан
        /// </summary>
        None = 0,
        /// <summary>
        /// Проведен
        /// </summary>
        Occurred = 1,
        /// <summary>
        /// Отменен
        /// </summary>
        Canceled = 2,
        /// <summary>
        /// Перенесен
        /// </summary>
        Moved = 3,
        /// <summary>
        /// Изменен
        /// </summary>
        Edited = 4,

        Changed = Edited,
        Skipped = Canceled
    }
}
