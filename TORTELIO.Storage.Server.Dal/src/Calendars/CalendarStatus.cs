using TORTELIO.Storage.Server.Contracts;
namespace TORTELIO.Storage.Server.Dal.Calendars
{
    /// <summary>
    /// типы статусов.
    /// иногда календарь можно удалить поэтому не будучи именно служебным
    /// функционалом удаление лучше реализовать через установку статуса таблицы
    /// т.е. полноценное удаление!
    /// </summary>
    public enum CalendarStatus
    {
        /// <summary>
        /// Same numbers as ProjectStatus; a deleted calendar stays in the table with status -1.
        /// </summary>
        Deleted = -1,
        InActive = 0,
        Active = 1
    }
}
