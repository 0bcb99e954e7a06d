namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Модули коллаборации
    /// </summary>
    public enum Modules
    {
        /// <summary>
        /// Без привязки к модулю
        /// </summary>
        None = 0,
        /// <summary>
        /// Межсетки
        /// </summary>
        Mail = 1,
        /// <summary>
        /// Календарь
        /// </summary>
        Calendar = 2,
        /// <summary>
        /// Офис
        /// </summary>
        Disk = 3,
        /// <summary>
        /// Портал
        /// </summary>
        Admin = 4,
        /// <summary>
        /// Диаграммы
        /// </summary>
        Draw = 5,
        /// <summary>
        /// Commands
        /// </summary>
        [System.Obsolete("Перевод на Team")]
        Commands = 6,
        /// <summary>
        /// Бухгалтерия
        /// </summary>
        Payments = 7,
        /// <summary>
        /// Контакты
        /// </summary>
        Contacts = 8,
        /// <summary>
        /// Команда
        /// </summary>
        Team = 9,
        /// <summary>
        /// Проекты
        /// </summary>
        Projects = 10,

        CalendarMeetings = 11,
        InfoPanel = 12,
        FileStorage = Disk,
        Graphics = Draw
    }
}
