namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
    /// <summary>
    /// Период просмотра календаря
    /// </summary>
    public enum CalendarViewPeriod
    {
        /// <summary>
        /// День
        /// </summary>
        Day = 0,
        /// <summary>
        /// Рабочая неделя
        /// </summary>
        WorkingWeek = 1,
        /// <summary>
        /// Неделя
        /// </summary>
        FullWeek = 2,
        /// <summary>
        /// Месяц
        /// </summary>
        Month = 3,
        /// <summary>
        /// Год
        /// </summary>
        Year = 4,
    }
}
