/*
 * Holds overall counts of files, documents and users, plus unique-user and today-only variants of
 * the user counts.
 */
namespace TORTELIO.Storage.Server.Dal.Core
{
    public sealed class StatisticResponse
    {
        public long FilesCount { get; set; }

        public long DocumentsCount { get; set; }

        public long UniqueUsersCount { get; set; }

        public long UsersCount { get; set; }

        public long TodayUsersCount { get; set; }

        public long TodayUniqueUsersCount { get; set; }
    }
}
