/*
 * Maps a user status to its Russian display label, from either the UserStatus enum or a raw long.
 * Unknown values in both overloads give an empty string.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Helpers
{
    public static class UserStatusNameMapper
    {
        public static string MapToName(this UserStatus status)
        {
            switch (status)
            {
                case UserStatus.Active:
                    return "Активный";
                case UserStatus.Invited:
                    return "Приглашенный";
                case UserStatus.Disabled:
                    return "Выключенный";
                case UserStatus.Deleted:
                    return "Удаленный";
                case UserStatus.Ban:
                    return "Забаненный";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Raw codes: -2 banned, -1 deleted, 0 disabled, 1 active, 2 invited, giving the same label
        /// texts as the enum overload.
        /// </summary>
        public static string MapToName(this long status)
        {
            return status switch
            {
                -2 => "Забаненный",
                -1 => "Удаленный",
                0 => "Выключенный",
                1 => "Активный",
                2 => "Приглашенный",
                _ => string.Empty
            };
        }
    }
}
