/*
 * Keeps avatar metadata in ChatAvatars and links each avatar to an owning entity through
 * ChatAvatarRelations, keyed by entity id and an AvatarType value. Add creates the avatar row and
 * returns its identity, AddRelation links it to an entity without duplicating a link, and the read
 * methods join the two tables. An avatar with no relation is therefore never returned by any read.
 * Reads use nolock and return the relation's EntityId under the name ContactId. Each method opens
 * and disposes its own connection from the base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using Dapper;

namespace TORTELIO.Storage.Server.Dal.Impl.Avatars
{
    public class AvatarsRepository : RepositoryBase, TORTELIO.Storage.Server.Dal.Avatars.IAvatarsRepository
    {

        public AvatarsRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {

        }

        public long Add(Contracts.Chat.V2.Users.AvatarsData data)
        {
            using (var connection = GetConnection())
            {
                var sql = @"INSERT INTO [dbo].[ChatAvatars]
						  ([FileName],[ExternalId],[MimeType],[FileSize],[Created],[Json])
                    VALUES (@FileName, @ExternalId, @MimeType, @FileSize, @Created, @Json)
				    
                    select @@identity";
                return connection.ExecuteScalar<long>(sql, new
                {
                    data.EntityId,
                    Type = (int)data.Type,
                    data.FileName,
                    data.ExternalId,
                    data.MimeType,
                    data.FileSize,
                    Created = DateTime.UtcNow,
                    data.Json

                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// The link is inserted only when no row with the same AvatarId, EntityId and Type exists,
        /// and its Id is then selected either way. Example: a first call inserts the row and
        /// returns its Id, say 10. A second identical call skips the insert and returns 10 again.
        /// </summary>
        public long AddRelation(Contracts.Chat.V2.Users.AvatarsDataRelation data)
        {
            using (var connection = GetConnection())
            {
                var sql = @" IF (SELECT TOP 1 1 FROM [dbo].[ChatAvatarRelations] c with(nolock) WHERE c.AvatarId = @AvatarId AND c.EntityId = @EntityId AND c.Type = @Type) IS NULL
								INSERT INTO [dbo].[ChatAvatarRelations]([AvatarId],[EntityId],[Type]) VALUES(@AvatarId,@EntityId,@Type)

								SELECT Id FROM [dbo].[ChatAvatarRelations] c with(nolock)
								WHERE c.AvatarId = @AvatarId AND c.EntityId = @EntityId AND c.Type = @Type";
                return connection.ExecuteScalar<long>(sql, new
                {
                    data.EntityId,
                    Type = (int)data.Type,
                    data.AvatarId

                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Every relation of entity data.Id with the given type is removed, whichever avatar it
        /// points to. The avatar rows stay in ChatAvatars and can be removed with DeleteAvatars.
        /// </summary>
        public void DeleteRelation(Contracts.Chat.V2.Users.PersistAvatarEntity data)
        {
            using (var connection = GetConnection())
            {
                var sql = @"	DELETE FROM [dbo].[ChatAvatarRelations] WHERE Type = @type AND EntityId = @entityId";

                connection.Query(sql, new
                {
                    type = data.Type,
                    entityId = data.Id,

                }, buffered: true, commandType: CommandType.Text);

            }
        }

        /// <summary>
        /// The ids are sent as a table parameter built by ToLongIds. This statement deletes only
        /// ChatAvatars rows and leaves ChatAvatarRelations alone.
        /// </summary>
        public void DeleteAvatars(IEnumerable<long> ids)
        {
            using (var connection = GetConnection())
            {
                var sql = @"	DELETE FROM [dbo].[ChatAvatars] WHERE Id in (SELECT Id from @ids)";

                connection.Query(sql, new
                {
                    ids = ids.ToLongIds(t => t),
                }, buffered: true, commandType: CommandType.Text);

            }
        }

        /// <summary>
        /// An avatar linked to several entities yields one joined row per relation, and TOP 1 keeps
        /// one of them. All those rows share the same ca.Id, so ORDER BY 1 does not fix which
        /// relation's EntityId becomes ContactId.
        /// </summary>
        public AvatarEntity Get(long id)
        {
            using (var connection = GetConnection())
            {
                var sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.EntityId as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
							INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					  WHERE ca.[Id] = @Id  
                      ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Id = id }, buffered: true, commandType: CommandType.Text).FirstOrDefault();

            }
        }

        /// <summary>
        /// The user id is first resolved to its ContactId through the Users table, then that
        /// contact's Contact-type avatar with the highest Id is picked. The result is null if
        /// either the user or the avatar is missing.
        /// </summary>
        public AvatarEntity GetByUser(long id)
        {
            using (var connection = GetConnection())
            {

                var sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.EntityId as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId] IN(SELECT TOP 1 cu.ContactId FROM [Users] cu with(nolock) where cu.Id=@Id) and car.[Type]=@type  
                    ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Id = id, type = (int)AvatarType.Contact }, buffered: true, commandType: CommandType.Text).FirstOrDefault();

            }
        }

        /// <summary>
        /// Does the same lookup as GetEntity, with the type fixed to AvatarType.Contact.
        /// </summary>
        public AvatarEntity GetByContact(long id)
        {
            using (var connection = GetConnection())
            {

                var sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Id = id, type = (int)AvatarType.Contact }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
            }

        }

        /// <summary>
        /// Returns the avatar with the highest ca.Id linked to the entity under the given type, or
        /// null when there is none.
        /// </summary>
        public AvatarEntity GetEntity(long id, AvatarType avatarType)
        {
            using (var connection = GetConnection())
            {

                var sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Id = id, type = (int)avatarType }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// buffered: true loads all rows before the connection is disposed, so the caller can
        /// enumerate the result after the method returns. Rows are ordered by avatar Id, newest
        /// first.
        /// </summary>
        public IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType)
        {
            using (var connection = GetConnection())
            {

                var sql = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Id = id, type = (int)avatarType }, buffered: true, commandType: CommandType.Text);
            }
        }

        public IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids)
        {

            var parameters = new DynamicParameters();
            // Ids are deduplicated, wrapped as {Id} rows and passed as a BigintIdsTable
            // table-valued parameter. For example, ids 5, 5, 7 become a two-row table holding 5
            // and 7.
            var setIds1 = ids.Distinct().Select(x => new { Id = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
            parameters.Add("@ids", setIds1);
            parameters.Add("@type", (int)AvatarType.Contact);
            using (var connection = GetConnection())
            {
                // There is no ORDER BY, so the order of the returned avatars, including among one
                // contact's several avatars, is not defined.
                var sql = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId] IN(SELECT Id FROM @Ids) and car.Type=@type";

                return connection.Query<AvatarEntity>(sql, parameters, buffered: true, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Gives the same result as GetByContact(long), but without TOP 1. Every match is read,
        /// ordered by ca.Id descending, and FirstOrDefault keeps the first.
        /// </summary>
        public AvatarEntity GetByContactId(long contactId)
        {
            using (var connection = GetConnection())
            {
                var sql = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
                      WHERE [EntityId] = @ContactId  and car.Type=@type
                        ORDER BY  ca.Id desc";
                return connection.Query<AvatarEntity>(sql, new { ContactId = contactId, type = (int)AvatarType.Contact }, buffered: true, commandType: CommandType.Text).FirstOrDefault();

            }
        }

        /// <summary>
        /// No type filter or ORDER BY is applied, so when the avatar has several relations, the row
        /// returned (and its ContactId) is not fixed. The result is null when no linked avatar has
        /// that ExternalId.
        /// </summary>
        public AvatarEntity GetByExternalId(string externalId)
        {
            using (var connection = GetConnection())
            {
                var sql = @"SELECT  ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
                      WHERE [ExternalId] = @ExternalId ";
                return connection.Query<AvatarEntity>(sql, new { ExternalId = externalId }, buffered: true, commandType: CommandType.Text).FirstOrDefault();

            }
        }

        /// <summary>
        /// Uses the same deduplicated BigintIdsTable parameter as GetByContact(ids), but accepts
        /// any AvatarType and orders results by avatar Id, newest first.
        /// </summary>
        public IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType)
        {

            using (var connection = GetConnection())
            {
                var setIds1 = ids.Distinct().Select(x => new { Id = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

                var sql = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  IN (SELECT Id FROM @Ids)  and car.Type=@type
                      ORDER BY 1 DESC";
                return connection.Query<AvatarEntity>(sql, new { Ids = setIds1, type = (int)avatarType }, buffered: true, commandType: CommandType.Text);

            }
        }
    }
}
