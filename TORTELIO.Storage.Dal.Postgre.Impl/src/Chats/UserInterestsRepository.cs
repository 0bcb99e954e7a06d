/*
 * Keeps interest names in the UserInterests table, deduplicated by a hash of the lower-cased,
 * space-trimmed name. Save computes the hash when it is missing, inserts only when no row carries
 * that hash, and reads back the Id in the same command. The name lookup hashes its input the same
 * way, so it finds rows regardless of case and surrounding spaces. The other reads fetch rows by
 * id list or by name prefix.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class UserInterestsRepository : RepositoryBase, IUserInterestsRepository
    {
        public UserInterestsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public UserInterest Save(UserInterest item)
        {
            // The original text is stored as Name, so the row keeps its case and spaces while Hash
            // comes from the normalised form.
            var rawName = item.Name;
            // A Hash already set by the caller is used unchanged, so deduplication then follows
            // that value instead of the name.
            if (string.IsNullOrEmpty(item.Hash))
            {
                item.Hash = GetHash(rawName);
            }

            // Two statements run in one command: a conditional insert, then a select by hash. For
            // a duplicate the existing Id comes back; otherwise the new Id does.
            var sql = "INSERT INTO public.\"UserInterests\"" +
                      " (\"Name\" ,\"Hash\") " +
                      " SELECT " +
                      " :Name ," +
                      ":Hash " +
                      " WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"UserInterests\" " +
                      " where \"Hash\"=:Hash); " +
                      " SELECT \"Id\"" +
                      " fROM public.\"UserInterests\" " +
                      " where \"Hash\"=:Hash";
            using (var connection = GetConnection())
            {
                // ExecuteScalar reads the Id from the trailing SELECT and writes it back onto the
                // item that was passed in.
                item.Id = connection.ExecuteScalar<long>(sql, new {Hash = item.Hash, Name = rawName}, commandType: CommandType.Text);
            }

            return item;
        }


        /// <summary>
        /// " Music " becomes "music" before being passed to GetSha1Hash. Only space characters are
        /// trimmed, and a null name gives a null hash.
        /// </summary>
        private static string GetHash(string itemName)
        {
            if (itemName == null)
                return null;

            return itemName.ToLowerInvariant()?.Trim(' ')?.GetSha1Hash();
        }

        public List<UserInterest> Get(List<long> ids)
        {
            // When FastAny reports no ids, an empty list is returned without a query.
            if (ids.FastAny() == false)
            {
                return new List<UserInterest>();
            }

            var sql = "SELECT \"Id\" " +
                      ",\"Name\" " +
                      ",\"Hash\" " +
                      ",\"Timestamp\"" +
                      " FROM public.\"UserInterests\" " +
                      $" where \"Id\" in({string.Join(",", ids)})";
            using (var connection = GetConnection())
            {
                return connection.Query<UserInterest>(sql, new { }, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Uses the same hashing as Save, so "Music" and " music" both find the row saved from
        /// either.
        /// </summary>
        public List<UserInterest> Get(string name)
        {
            var sql = "SELECT \"Id\"" +
                      " ,\"Name\"" +
                      " ,\"Hash\" " +
                      " ,\"Timestamp\" " +
                      " FROM public.\"UserInterests\"" +
                      " where \"Hash\"=:hash";
            using (var connection = GetConnection())
            {
                return connection.Query<UserInterest>(sql, new
                {
                    hash = GetHash(name)
                }, commandType: CommandType.Text).ToList();
            }
        }

        public List<UserInterest> GetLike(string name)
        {
            // ILIKE makes the match case-insensitive, and the appended % turns it into a prefix
            // search: "mus" matches "Music".
            var where = " where \"Name\"  Ilike :name";
            // With a null or empty name the WHERE clause is dropped and the query returns up to 20
            // rows in no set order.
            if (string.IsNullOrEmpty(name))
            {
                where = string.Empty;
            }

            var sql = "SELECT \"Id\" " +
                      ",\"Hash\" " +
                      " ,\"Timestamp\"" +
                      " FROM public.\"UserInterests\"" +
                      $" {where} LIMIT 20";
            using (var connection = GetConnection())
            {
                return connection.Query<UserInterest>(sql, new
                {
                    name = name + "%"
                }, commandType: CommandType.Text).ToList();
            }
        }
    }
}
