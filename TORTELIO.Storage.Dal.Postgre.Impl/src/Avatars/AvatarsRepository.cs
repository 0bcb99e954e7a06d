/*
 * Stores chat avatar file metadata and the links from avatars to entities in PostgreSQL through
 * Dapper. A row in ChatAvatars holds the file data, and rows in ChatAvatarRelations tie an avatar
 * id to an entity id and an AvatarType, so a relation needs an AvatarId such as the one Add
 * returns. Every read joins the two tables, so only avatars with at least one link are found, and
 * the link's EntityId comes back as ContactId. Each method opens its own connection and disposes
 * it before returning. Deleting links and deleting avatars are separate calls, and neither one
 * removes rows from the other table.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Avatars;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Avatars
{
    public class AvatarsRepository : RepositoryBase, IAvatarsRepository
    {
        public AvatarsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public long Add(AvatarsData data)
        {
            using var connection = GetConnection();

            // Created is always set from the server clock in UTC, not taken from the caller.
            const string sql = @"INSERT INTO public.""ChatAvatars""(""FileName"",""ExternalId"",""MimeType"",""FileSize"",""Created"",""Json"")" +
                                @"VALUES (:FileName, :ExternalId, :MimeType, :FileSize, :Created, :Json) RETURNING ""Id""; ";


            // EntityId and Type are passed but not referenced by the INSERT, so Dapper ignores
            // them. The link to an entity is stored separately through AddRelation.
            var id = connection.ExecuteScalar<long>(sql, new
            {
                EntityId = data.EntityId,
                Type = (int)data.Type,
                FileName = data.FileName,
                ExternalId = data.ExternalId,
                MimeType = data.MimeType,
                FileSize = data.FileSize,
                Created = DateTime.UtcNow,
                Json = data.Json
            });

            return id;
        }

        /// <summary>
        /// Links an avatar to an entity and stores the Type enum as its integer value. Nothing here
        /// checks for an existing link with the same values, so the returned Id is that of a new
        /// relation row.
        /// </summary>
        public long AddRelation(AvatarsDataRelation data)
        {
            using var connection = GetConnection();

            const string sql = @"INSERT INTO public.""ChatAvatarRelations"" (""AvatarId"",""EntityId"",""Type"") " +
                                @"VALUES(:AvatarId, :EntityId, :Type) RETURNING ""Id"";";

            var id = connection.ExecuteScalar<long>(sql, new
            {
                EntityId = data.EntityId,
                Type = (int)data.Type,
                AvatarId = data.AvatarId

            });

            return id;
        }

        public AvatarEntity Get(long id)
        {
            using (var connection = GetConnection())
            {
                // The inner join means an avatar with no relation row returns null. ContactId
                // comes from the relation, so with several relations the reported entity is
                // arbitrary.
                return connection.QueryFirstOrDefault<AvatarEntity>(@"SELECT  ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                                       @"FROM public.""ChatAvatars"" ca " +
                                       @" INNER JOIN public.""ChatAvatarRelations"" car " +
                                       @"   ON car.""AvatarId""=ca.""Id"" WHERE ca.""Id"" = :Id " +
                                       @" ORDER BY ca.""Id"" DESC LIMIT(1)", new { Id = id });
            }
        }

        /// <summary>
        /// The id is a user id, not a contact id. The subquery maps it to that user's ContactId in
        /// Users, and then the newest contact-type avatar, the one with the highest Id, linked to
        /// that contact is returned. With no such user or no avatar, the result is null.
        /// </summary>
        public AvatarEntity GetByUser(long id)
        {
            using var connection = GetConnection();

            const string sql = @"SELECT  ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                                @" FROM public.""ChatAvatars"" AS ca " +
                                @"  INNER JOIN public.""ChatAvatarRelations"" car " +
                                @"   ON car.""AvatarId""=ca.""Id""" +
                                @"  WHERE car.""EntityId"" IN(SELECT cu.""ContactId"" FROM ""Users"" cu  where cu.""Id""=:Id) and car.""Type""=:type" +
                                @"   ORDER BY ca.""Id"" DESC LIMIT (1)";

            return connection.QueryFirstOrDefault<AvatarEntity>(sql, new
            {
                Id = id,
                Type = (int)AvatarType.Contact
            });
        }

        /// <summary>
        /// This is the same lookup as GetByUser, but the contact id is given directly. LIMIT 1
        /// leaves at most one row, so FirstOrDefault returns that row, or null when nothing
        /// matches.
        /// </summary>
        public AvatarEntity GetByContact(long id)
        {
            using var connection = GetConnection();

            const string sql = @"SELECT  ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                                @" FROM public.""ChatAvatars"" AS ca " +
                                @"  INNER JOIN public.""ChatAvatarRelations"" AS car " +
                                @"   ON car.""AvatarId""=ca.""Id""" +
                                @" WHERE car.""EntityId"" "+
                                @" = :Id " + @" and car.""Type""= :Type ORDER BY  ca.""Id"" DESC LIMIT(1)";


            return connection.Query<AvatarEntity>(sql, new
            {
                Id = id,
                Type = (int)AvatarType.Contact
            }).FirstOrDefault();
        }


        /// <summary>
        /// This widens GetByContact to any AvatarType. For example, id 5 with type Contact returns
        /// the avatar with the largest Id among those linked to entity 5 as a contact, or null.
        /// </summary>
        public AvatarEntity GetEntity(long id, AvatarType avatarType)
        {

            using var connection = GetConnection();

            const string sql = @"SELECT ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                               @"  FROM public.""ChatAvatars"" " +
                               @" ca " +
                               @"  INNER JOIN public.""ChatAvatarRelations"" " +
                               @" car " +
                               @"   ON car.""AvatarId""=ca.""Id""" + 
                               @" WHERE car.""EntityId"" "+
                               @" = :Id " + @" and car.""Type""= :Type ORDER BY ca.""Id"" DESC LIMIT(1)";


            return connection.Query<AvatarEntity>(sql, new
            {
                Id = id,
                Type = (int)avatarType
            }).FirstOrDefault();
        }

        /// <summary>
        /// Returns every avatar linked to the entity with the given type, highest Id first, instead
        /// of only the newest one.
        /// </summary>
        public IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType)
        {
            using var connection = GetConnection();

            const string sql = @"SELECT ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                 @"  FROM public.""ChatAvatars"" " +
                 @" ca " +
                 @"  INNER JOIN public.""ChatAvatarRelations"" car " +
                 @"   ON car.""AvatarId""=ca.""Id""" +
                 @" WHERE car.""EntityId"" "+@" = :Id "+
                 @" and car.""Type"" = :Type ORDER BY ca.""Id"" DESC ";


            return connection.Query<AvatarEntity>(sql, new
            {
                Id = id,
                Type = (int)avatarType
            });
        }
        public IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids)
        {

            // Duplicate ids are dropped before the list is joined into the SQL text. An empty
            // sequence yields "IN ()", which PostgreSQL rejects as a syntax error, so callers must
            // pass at least one id.
            var filter = string.Join(",", ids.Distinct());
            using var connection = GetConnection();

            // The ids are longs, so the joined text holds only digits and commas. Only Type is
            // bound as a parameter.
            var sql = @"SELECT ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                                @" FROM public.""ChatAvatars"" " +
                                @" AS ca " +
                                @"  INNER JOIN public.""ChatAvatarRelations"" " +
                                @"AS car " +
                                @"   ON car.""AvatarId""=ca.""Id""" +
                                @" WHERE car.""EntityId"" " + @"IN (" + filter + @") and car.""Type"" = :Type";

            // Only contact-type relations are matched. There is no ORDER BY, so an entity with
            // several avatars can appear several times in any order.
            return connection.Query<AvatarEntity>(sql, new
            {
                Type = (int)AvatarType.Contact
            }, buffered: true);
        }
        /// <summary>
        /// Finds an avatar by its ExternalId and returns null when none matches. LIMIT 1 has no
        /// ORDER BY, so when several joined rows match, the returned row is not fixed. Because of
        /// the join, an avatar with no relation row is not found.
        /// </summary>
        public AvatarEntity GetByExternalId(string externalId)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<AvatarEntity>(@"SELECT  ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                                       @" FROM public.""ChatAvatars"" AS ca " +
                                       @"  INNER JOIN public.""ChatAvatarRelations"" AS car " +
                                       @"   ON car.""AvatarId""=ca.""Id""" +
                                       @"WHERE ""ExternalId"" = :ExternalId LIMIT 1", new { ExternalId = externalId }, buffered: true
                                       ).FirstOrDefault();
            }
        }


        /// <summary>
        /// DISTINCT ON (EntityId), together with ORDER BY EntityId, Id DESC, keeps one row per
        /// entity: the avatar with the highest Id. For ids 3 and 7, where entity 3 has avatars 10
        /// and 12, the result holds avatar 12 for entity 3, plus the newest one for 7 if it has
        /// any. Duplicate ids collapse under DISTINCT ON. An empty sequence yields "IN ()" and
        /// fails at the database.
        /// </summary>
        public IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType)
        {
            using (var connection = GetConnection())
            {
                var sql = @"SELECT DISTINCT ON (car.""EntityId"") ca.""Id"", ca.""MimeType"", ca.""FileName"", ca.""Json"",car.""EntityId"" as ""ContactId"", ca.""FileSize"" " +
                     @"  FROM public.""ChatAvatars"" " +
                     @" ca " +
                     @"  INNER JOIN public.""ChatAvatarRelations"" " +
                     @" car " +
                     @"   ON car.""AvatarId""=ca.""Id""" +
                     @" WHERE car.""EntityId"" " + @" IN (" + string.Join(",", ids) + @")" +
                     @"  and car.""Type""= :Type ORDER BY car.""EntityId"", ca.""Id"" DESC";
                // Dapper buffers by default, so all rows are read before the using block closes
                // the connection.
                return connection.Query<AvatarEntity>(sql, new { Type = (int)avatarType });
            }
        }

        /// <summary>
        /// data.Id is used as the entity id of the link, not as a relation id or an avatar id.
        /// </summary>
        public void DeleteRelation(PersistAvatarEntity data)
        {
            using (var connection = GetConnection())
            {
                // Matches on Type and EntityId, so every avatar link of that entity and type is
                // removed. The ChatAvatars rows themselves stay.
                connection.Execute(@"DELETE FROM public.""ChatAvatarRelations"" WHERE ""Type"" = :type AND ""EntityId"" = :entityId", new { type = data.Type, entityId = data.Id });
            }
        }

        /// <summary>
        /// Duplicate ids do no harm inside IN. A missing id simply deletes nothing.
        /// </summary>
        public void DeleteAvatars(IEnumerable<long> ids)
        {

            using var connection = GetConnection();

            // An empty id sequence yields "IN ()" and fails at the database. Relation rows
            // pointing at these avatars are not touched here.
            string sql = @"DELETE FROM public.""ChatAvatars"" WHERE ""Id"" IN (" + string.Join(",", ids) + ")";

            connection.Execute(sql);
        }
    }
}
