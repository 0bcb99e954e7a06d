/*
 * Default aliases Main, so an unassigned value is Main (0).
 */
namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
    public enum CalendarType
    {
        Main = 0,
        User = 1,
        ForeignMain = 2,

        Default = Main
    }
}
