namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// Negative values are bans and deletions, 0 is disabled by an administrator, 1 is active, and
    /// 2 is invited but not yet confirmed.
    /// </summary>
    public enum UserStatus
    {
        /// <summary>
        /// Заблокирован в блокчате
        /// </summary>
        Ban = -2,
        /// <summary>
        /// Удален пользователем
        /// </summary>
        Deleted = -1,
        /// <summary>
        /// Отключен администратором
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// Активен
        /// </summary>
        Active = 1,

        /// <summary>
        /// Добавлен во внешние пользователи, но ещё не подтвердил
        /// </summary>
        Invited = 2,

        OnVacation = 3,
        BLOCKED_TOO_MANY_PASS_ATTEMPTS = -3,
        DeleteSelf = -4,
        BlockedApp = -5,
        ACTIVE = Active,
        Activated = Active,
        Confirmed = Active,
        Blocked = Ban,
        Pending = Active,
        UnRegistered = Deleted
    }
}
