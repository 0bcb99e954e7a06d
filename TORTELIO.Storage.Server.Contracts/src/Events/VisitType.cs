namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// Отображает, будет ли пользователь принимать участие во всем событии, либо только в части
    /// </summary>
    public enum VisitType
    {
        /// <summary>
        /// нет значения
        /// </summary>
        None = 0,
        /// <summary>
        /// присутствие во встече по времени. Не весь онлайн
        /// </summary>
        Partial = 1,
        /// <summary>
        /// посетить всю встречу полностью
        /// </summary>
        VisitAll = 2
    }
}
