namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// LockedByUser is -1 and set by the user, which differs from Disabled at 0.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// Пользователь заблокировал доступ (например, забыл устройство и принимает меры)
        /// </summary>
        LockedByUser = -1,
        Disabled = 0,
        Active = 1,
        Inactive = 2,

        New = Active,
        BlockedApp = LockedByUser
    }
}
