/*
 * Stores short links in the ShortLinks table, each tying a Uid and Url to a user and to an entity
 * given by EntityId and EntityType. Save chooses between insert and update by whether Id is zero,
 * and writes the database Id back into the passed object. Reads find links by entity, by Url or by
 * Uid, and Delete removes one by Id. Each method opens and disposes its own connection.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

using System.Linq;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Messages
{
    public sealed class ShortLinkRepository : RepositoryBase, IShortLinkRepository
    {
        public ShortLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public ShortLink Save(ShortLink item)
        {
            var hash = item.Hash ?? StringHelper.GetSha1Hash(item.Url);
            using (var dbConnection = GetConnection())
            {
                // EntityType is sent as its int value, the same form GetBy filters on.
                var param = new
                {
                    item.Id,
                    item.EntityId,
                    EntityType = (int)item.EntityType,
                    item.UserId,
                    item.Uid,
                    item.Url,
                    Hash = hash
                };
                // An Id of 0 marks a new link. The insert is skipped when a row with the same Uid
                // already exists, and then no Id row comes back. For an existing Id only UserId
                // and Url change, while EntityId, EntityType and Uid keep their stored values.
                if (item.Id == 0)
                    item.Id = dbConnection.ExecuteScalar<long>(
                        "INSERT INTO public.\"ShortLinks\"" +
                        "(\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\") " +
                        "SELECT :UserId,:EntityId,:EntityType,:Uid,:Url " +
                        "WHERE not exists(SELECT \"Id\" FROM public.\"ShortLinks\" WHERE \"Uid\"=:Uid) RETURNING \"Id\";", param, null, null, CommandType.Text);
                else
                    dbConnection.Execute("UPDATE public.\"ShortLinks\" SET \"UserId\"=:UserId,\"Url\"=:Url " +
                                         " WHERE \"Id\"=:Id", param, null, null, CommandType.Text);
            }

            return item;
        }

        /// <summary>
        /// Returns every link of the entity, or an empty list when there are none.
        /// </summary>
        public List<ShortLink> GetBy(long entityId, EntityTypes entityTypes)
        {
            using var dbConnection = GetConnection();
            var param = new DynamicParameters();
            param.Add(":entityType", (int)entityTypes);
            param.Add(":entityId", entityId);

            return dbConnection.Query<ShortLink>(
                "SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
                "FROM public.\"ShortLinks\" AS entity" +
                " WHERE entity.\"EntityId\"=:entityId AND entity.\"EntityType\"=:entityType", param
            ).ToList();
        }

        /// <summary>
        /// Matches the Url exactly. When several links share a Url, only the first row read is
        /// returned, and null when none matches.
        /// </summary>
        public ShortLink GetByUrl(string url)
        {
            using var dbConnection = GetConnection();
            var param = new DynamicParameters();
            param.Add(":url", url);
            return dbConnection.Query<ShortLink>(
                "SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
                "FROM public.\"ShortLinks\" AS entity" +
                " WHERE entity.\"Url\"=:url",
                param, null, true, null, CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when no link has this Uid.
        /// </summary>
        public ShortLink Get(string uid)
        {
            using var dbConnection = GetConnection();
            var param = new DynamicParameters();
            param.Add(":uid", uid);
            return dbConnection.Query<ShortLink>(
                "SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
                "FROM public.\"ShortLinks\" AS entity" +
                " WHERE entity.\"Uid\"=:uid",
                param, null, true, null, CommandType.Text).FirstOrDefault();
        }

        public void Delete(long id)
        {
            using var dbConnection = GetConnection();
            var param = new DynamicParameters();
            // The id is passed as long, matching the Id returned by Save.
            param.Add(":id", id);
            dbConnection.Execute("DELETE FROM public.\"ShortLinks\" WHERE \"Id\"=:id", param, null, null,
                CommandType.Text);
        }
    }
}
