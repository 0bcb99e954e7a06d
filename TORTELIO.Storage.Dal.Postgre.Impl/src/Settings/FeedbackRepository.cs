/*
 * Stores feedback entries in the Feedbacks table and lists them back. The FileIds collection is
 * flattened to comma-separated text on write, and the read query turns that text back into a
 * bigint array.
 */
using System.Collections.Generic;
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Settings;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Settings
{
    public sealed class FeedbackRepository : RepositoryBase, IFeedbackRepository
    {
        public FeedbackRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public Feedback Save (Feedback entity)
        {
            // Null FileIds are stored as an empty string; for example, [3, 8] becomes "3,8".
            var fileids = $"";
            if (entity.FileIds != null) {
                fileids = string.Join (",", entity.FileIds);
            }
            using (var connection = GetConnection ()) {
                var sql =
                    "INSERT INTO public.\"Feedbacks\"  (\"Title\",\"UserId\",\"Message\",\"ContactName\" ,\"Contact\",\"Ip\",\"Rating\",\"Version\",\"FileIds\",\"Type\",\"From\") VALUES (:Title,:UserId,:Message,:ContactName ,:Contact,:Ip,:Rating,:Version,:FileIds,:Type,:From) RETURNING \"Id\"; ";

                // RETURNING "Id" hands back the new key, which ExecuteScalar reads and assigns to
                // the entity before it is returned.
                entity.Id = connection.ExecuteScalar<long> (sql, new {
                    entity.Id,
                    entity.Title,
                    entity.UserId,
                    entity.Message,
                    entity.ContactName,
                    entity.Ip,
                    entity.Rating,
                    entity.Contact,
                    entity.Version,
                    entity.Type,
                    FileIds = fileids,
                    entity.From,
                    entity.OsVersion,
                    entity.License
                });
            }
            return entity;
        }

        public List<Feedback> Get(FeedbackRequest entity)
        {
            using var connection = GetConnection ();
            // NULLIF turns an empty string into null, so entries without files map FileIds to null
            // rather than failing the bigint cast, while "3,8" becomes {3,8}.
            var sql =
                "SELECT \"Id\" ,\"Title\",\"UserId\",\"Message\",\"ContactName\" ,\"Contact\",\"Ip\",\"Rating\",\"Version\",string_to_array(NULLIF(\"FileIds\", ''), ',')::bigint[] AS \"FileIds\",\"Type\",\"From\"  FROM public.\"Feedbacks\" ";

            // Returns every row in Feedbacks, with no ordering.
            return connection.Query<Feedback> (sql).ToList ();
        }
    }
}
