/*
 * Supplies fixed index names as static read-only strings.
 */
using QueryPaging = TORTELIO.Storage.Server.Contracts.Chat.V2.QueryPaging;

namespace TORTELIO.Storage.Server.Contracts.Services
{
    public static class IndexSettings
    {
        /// <summary>
        /// Ignores userType and returns the Users name for every input, so 0 and 5 both give
        /// "Users".
        /// </summary>
        public static string GetIndexName(int userType)
        {
            return Users;
        }

        public static string Contacts { get; } = "Contacts";

        public static string Users { get; } = "Users";

        public static string Documents { get; } = "Documents";

        public static string EmailMessages { get; } = "EmailMessages";
    }
}
