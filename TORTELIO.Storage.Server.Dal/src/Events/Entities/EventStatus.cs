using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Новые поля
    /// 1) Moved - действие не было совершено, а дата скоректирована
    /// 2) Edited - означает, что была изменена часть объекта но не его даты 
    /// </summary>
    public enum EventStatus
    {
        Deleted = -1,
        None = 0,
        Occurred = 1,
        Canceled = 2,
        Moved = 3,
        Edited = 4,

        Changed = Edited,
        Skipped = Canceled
    }
}
