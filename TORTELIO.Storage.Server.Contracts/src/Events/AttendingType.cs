namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// Отображает, посетит ли владелец встречу, либо нет
    /// </summary>
    public enum AttendingType
    {
        /// <summary>
        /// нет значения
        /// </summary>
        None = 0,
        /// <summary>
        /// собираюсь посетить
        /// </summary>
        WillVisit = 1,
        /// <summary>
        /// не участвую во встрече
        /// </summary>
        NotVisit = 2,
        /// <summary>
        /// посетить частично
        /// </summary>
        VisitAll = 3,
        /// <summary>
        /// еще не определился
        /// </summary>
        Maybe = 4
    }
}
