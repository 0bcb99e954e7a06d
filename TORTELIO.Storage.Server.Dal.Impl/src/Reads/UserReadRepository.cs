/*
 * Records when each user last read an entity, with at most one row per entity, type and user when
 * rows are written through Add. Add refreshes the row's timestamp or inserts a new row, and Remove
 * deletes one user's row or the rows of all users for an entity. Get lists a user's rows,
 * optionally filtered by type, using NOLOCK reads that may see uncommitted data.
 */
using TORTELIO.Storage.Server.Dal.Reads;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using Dapper;
using System.Data;
using System.Linq;

namespace TORTELIO.Storage.Server.Dal.Impl.Reads
{
    public sealed class UserReadRepository : RepositoryBase, IUserReadRepository
    {
        public UserReadRepository () : base(ConstsRepositories.R7StorageServerConnection)
        {
        }


        /// <summary>
        /// The timestamp update runs first, and the insert runs only when it matched no row. The
        /// NOT EXISTS guard also stops a duplicate when a row appears between the two statements.
        /// </summary>
        public void Add(long id, long userId, EntityTypes type){
			var sql=@"
				UPDATE [dbo].[UserReads] SET [Timestamp]=Getutcdate() WHERE [EntityId]=@EntityId AND [Type]=@Type AND [UserId]=@UserId;
				IF @@ROWCOUNT = 0 BEGIN 
					INSERT INTO [dbo].[UserReads]
						   ([EntityId]
						   ,[Type]
						   ,[UserId])
					 SELECT
						   @EntityId
						   ,@Type
						   ,@UserId
						   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReads] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[Type]=@Type AND uf.[UserId]=@UserId);
					END;
                    
                       ";
						using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { EntityId = id, Type = type, UserId = userId, }, commandType: CommandType.Text);
			}
        }

		public void Remove(long id, long userId, EntityTypes type){
			var sql=@"DELETE FROM [dbo].[UserReads] WHERE [EntityId]=@EntityId AND [Type]=@Type AND [UserId]=@UserId;";
              using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { EntityId = id, Type = type, UserId = userId, }, commandType: CommandType.Text);
			}
        }
		
        /// <summary>
        /// This removes the read marks of every user for the entity, for example when the entity
        /// itself is gone.
        /// </summary>
        public void Remove(long id, EntityTypes type){
			var sql=@"DELETE FROM [dbo].[UserReads] WHERE [EntityId]=@EntityId AND [Type]=@Type;";
              using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { EntityId = id, Type = type }, commandType: CommandType.Text);
			}
        }

		/// <summary>
		/// Only rows of the given entity type are returned, in no defined order.
		/// </summary>
		public List<UserRead> Get(long userId, EntityTypes type){
			var sql=@"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserReads] with(nolock) where [UserId]=@userId AND [Type]=@type";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserRead>(sql, new { userId = userId, type=type }, commandType: CommandType.Text, buffered: true).ToList();
            }
		}

		public List<UserRead> Get(long userId){
			var sql=@"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserReads] with(nolock) where [UserId]=@userId";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserRead>(sql, new { userId = userId}, commandType: CommandType.Text, buffered: true).ToList();
            }
		}
    }
}
