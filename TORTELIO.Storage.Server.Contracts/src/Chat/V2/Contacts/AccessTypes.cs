namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Values 0 to 2 form the access level. DisableInvite, DisablePush and ExtendedPushLog sit at
    /// bits 9, 10 and 11 and can be OR-ed onto that level, e.g. Private | DisablePush gives 0x401.
    /// </summary>
    public enum AccessTypes : uint
    {
        /// <summary>
        /// Открытый доступ
        /// </summary>
        Public = 0,
        /// <summary>
        /// Закрытый доступ
        /// </summary>
        Private = 1,
        /// <summary>
        /// Скрытый
        /// </summary>
        Hidden = 2,
        /// <summary>
        /// Запретить приглашение
        /// </summary>
        DisableInvite = 0b0000_0010_0000_0000,
        /// <summary>
        /// Запретить пуши
        /// </summary>
        DisablePush = 0b0000_0100_0000_0000,
        /// <summary>
        /// Расширенный лог PushAPI
        /// </summary>
        ExtendedPushLog = 0b0000_1000_0000_0000,

        Forbidden = 3,
        ReadOnlyAccess = 4
    }
}
