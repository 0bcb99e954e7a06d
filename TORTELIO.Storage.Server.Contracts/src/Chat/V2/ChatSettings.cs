using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2
{
    /// <summary>
    /// Тип ссылки на комнату
    /// </summary>
    [Flags]
    public enum ChatSettings
    {
        /// <summary>
        /// Отключение ссылки
        /// </summary>
        EnableLink = 1,
        /// <summary>
        /// Отключения присоединения всех участников по ссылке 
        /// </summary>
        AllowInviteAllMembers = 2,

        MemberCanEnter = 4,
        OnlyOperator = 8
    }
}
