/*
 * Stores each user's reaction type on entities and keeps a separate per-entity, per-type count
 * table in step with those rows. Add upserts one reaction row per entity for the user and first
 * records the user's earlier types, then recounts the new type and every earlier type that
 * differs. The per-user Remove reads the types it is about to delete and recounts them afterwards.
 * UpdateMetrics rebuilds counts from live rows through CalcMetrics, while GetMetrics returns the
 * stored counts; the bulk Remove and both RemoveAll overloads delete reactions without recounting.
 */
using TORTELIO.Storage.Server.Dal.Reactions;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using Dapper;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Dal.Impl.Reactions
{
    public sealed class UserReactionRepository : RepositoryBase, IUserReactionRepository
    {
        public UserReactionRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// The insert is guarded by a check on entity, entity type and user, and the update that
        /// follows sets Type on that row. So a repeated call changes the user's reaction type
        /// instead of adding a second row.
        /// </summary>
        public void Add(long[] ids, long userId, EntityTypes entityType, int type){
			var oldTypes=new List<int>();
			var sql=@"INSERT INTO [dbo].[UserReactions]
						   ([EntityId],[EntityType],[Hash]
						   ,[Type]
						   ,[UserId])
					 SELECT
						  @EntityId
							,@EntityType
						   , @Hash
						   ,@Type
						   ,@UserId
					WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReactions] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[EntityType]=@EntityType AND uf.[UserId]=@UserId);
UPDATE [dbo].[UserReactions] SET [Type]=@Type WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType AND [UserId]=@UserId";
			using (var db = GetConnection()){
				
				foreach(var id in ids){
				    // Hash is the MD5 of id, entity type and user id joined by underscores, for
				    // example entity 5 and user 9 give "5_<entity type>_9".
				    var hash=StringHelper.GetMd5(String.Format("{0}_{1}_{2}", id, entityType, userId));
					// The previous types are read before the upsert overwrites them; after it, the
					// old type would be lost and its count could not be lowered.
					oldTypes.AddRange(db.Query<int>("SELECT [Type] FROM [dbo].[UserReactions] WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType AND [UserId]=@UserId", new { EntityId = id, EntityType = entityType, UserId = userId }, commandType: CommandType.Text));
					db.Execute(sql, new { EntityId = id, EntityType = entityType, Hash=hash, UserId = userId, Type= type }, commandType: CommandType.Text);
				}
               
			}
			// Every id is recounted for the new type and for each distinct earlier type. Example:
			// switching a reaction from type 1 to type 3 recounts type 3 and then type 1.
			UpdateMetrics(ids, entityType, type);
			foreach(var oldType in oldTypes.Distinct()){
				if(oldType!=type){
					UpdateMetrics(ids, entityType, oldType);
				}
			}
        }

		/// <summary>
		/// For each id, this groups the entity's current reactions by type through CalcMetrics and
		/// writes only the group for the given type into UserReactionMetrics.
		/// </summary>
		public void UpdateMetrics(long[] ids, EntityTypes entityType, int type){
			foreach(var id in ids)	
			{
				var items=new List<long>();
				items.Add(id);
				var  reactions=CalcMetrics(items, entityType);
				// When no reaction of this type is left, an existing metrics row is set to 0
				// rather than deleted; no row is created in that case.
				if(!reactions.Any(r=>r.Type==type)){
					using (var db = GetConnection()){
						db.Execute("UPDATE [dbo].[UserReactionMetrics] SET [Count]=0 WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType AND [Type]=@Type", new { EntityId = id, EntityType = entityType, Type= type }, commandType: CommandType.Text);
					}
				}
				foreach(var reaction in reactions)
				{
					// Groups of other types are skipped; only the matching group's real count
					// is written.
					if(reaction.Type!=type){
						continue;
					}
					// CalcMetrics groups come from COUNT(*), so a matching group's Count is at
					// least 1.
					var count=1;
					if(reaction.Type==type){
						count=reaction.Count;
					}
					var sql=@"INSERT INTO [dbo].[UserReactionMetrics]
						   ([EntityId],[EntityType]
						   ,[Type]
						   ,[Count])
					 SELECT
						   @EntityId,
							@EntityType,
						   @Type,
						   1 
						   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserReactionMetrics] uf with(nolock) WHERE uf.[EntityId]=@EntityId AND uf.[EntityType]=@EntityType AND uf.[Type]=@Type);
UPDATE [dbo].[UserReactionMetrics] SET [Count]=@count WHERE [EntityId]=@EntityId AND [EntityType]=@EntityType AND [Type]=@Type;
			";
				// Counts of 1 take the insert path, which then also sets an existing row's count;
				// larger counts update the existing row.
				if(count>1){
					sql="UPDATE [dbo].[UserReactionMetrics] SET [Count]=@count WHERE [EntityId]=@EntityId AND  [EntityType]=@EntityType AND [Type]=@Type";
				}
					using (var db = GetConnection()){				
					
							db.Execute(sql, new { EntityId = id, EntityType = entityType,  Type= type, count = count }, commandType: CommandType.Text);
					

					}
				}			
			}
			
		}

        /// <summary>
        /// An empty id array returns before any connection is opened.
        /// </summary>
        public void Remove(long[] ids, long userId, EntityTypes entityType){
            if (!ids.FastAny())
                return;

			// Metrics of the removed reaction types are recalculated after the delete.
			var sql="DELETE FROM  [dbo].[UserReactions] WHERE [EntityId] IN @ids AND [EntityType]=@EntityType AND [UserId]=@UserId;";
			List<int> types;
              using (var db = GetConnection())
            {
                				
                // The distinct types must be read before the delete, because afterwards the rows
                // that name them are gone. Example: if this user held the only type 2 reaction on
                // entity 7, the recount finds no type 2 group and sets that count to 0.
                types=db.Query<int>("SELECT DISTINCT [Type] FROM [dbo].[UserReactions] WHERE [EntityId] IN @ids AND [EntityType]=@EntityType AND [UserId]=@UserId", new { ids = ids, EntityType = entityType, UserId = userId}, commandType: CommandType.Text).ToList();
                db.Execute(sql, new { ids = ids, EntityType = entityType, UserId = userId}, commandType: CommandType.Text);
			}
			foreach(var removedType in types){
				UpdateMetrics(ids, entityType, removedType);
			}
			
        }
		
        /// <summary>
        /// This deletes every user's reactions on the given entities and leaves their
        /// UserReactionMetrics rows unchanged.
        /// </summary>
        public void Remove(List<long> ids,  EntityTypes entityType){
            if (!ids.FastAny())
                return;

			var sql="DELETE FROM  [dbo].[UserReactions] WHERE [EntityId] IN @ids AND [EntityType]=@EntityType;";
              using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { ids = ids, EntityType = entityType}, commandType: CommandType.Text);
			}
			
        }

		/// <summary>
		/// This deletes all of the user's reactions on every entity type and does not recount
		/// metrics.
		/// </summary>
		public void RemoveAll(long userId){
			var sql=@"DELETE FROM  [dbo].[UserReactions] WHERE [UserId]=@UserId;";
              using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { UserId = userId}, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Same as the overload above, but only for one entity type; the counts are left as they
		/// were.
		/// </summary>
		public void RemoveAll(long userId, EntityTypes entityType){
			var sql=@"DELETE FROM  [dbo].[UserReactions] WHERE [UserId]=@UserId AND [EntityType]=@EntityType;";
              using (var db = GetConnection())
            {
                				
                db.Execute(sql, new { UserId = userId, EntityType=entityType}, commandType: CommandType.Text);
			}
		}

        /// <summary>
        /// The WHERE clause is built from the clause list joined with AND. entityId is always
        /// passed as a parameter but is used only when it has a value.
        /// </summary>
        public List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId){
            var whereClauses = new List<string>();
            whereClauses.Add("[UserId]=@userId AND [EntityType]=@entityType");

            if (entityId.HasValue)
                whereClauses.Add("[EntityId] =@entityId");
			var sql=@"SELECT [Id] ,[EntityId] ,[EntityType],[Type],[UserId],[Hash],[Timestamp]   FROM  [dbo].[UserReactions]  " + SqlHelper.GetWhere(whereClauses, " AND ") + " ";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserReaction>(sql, new { entityType = entityType, userId = userId, entityId = entityId }, commandType: CommandType.Text, buffered: true).ToList();
            }
		}

		public List<UserReaction> Get(long userId){
			var sql=@"SELECT [Id] ,[EntityId] ,[EntityType],[Type],[UserId],[Hash],[Timestamp] FROM   [dbo].[UserReactions] where [UserId]=@userId";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserReaction>(sql, new { userId = userId}, commandType: CommandType.Text, buffered: true).ToList();
            }
		}

		/// <summary>
		/// This returns the stored counts. Dapper expands the id list into the IN clause, and the
		/// entity type is sent as its integer value.
		/// </summary>
		public List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType){
			var sql=@"SELECT [EntityId] ,[EntityType],[Type], [Count] FROM [dbo].[UserReactionMetrics]  where [EntityId] IN @entityIds AND [EntityType]=@entityType;";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserReactionCounter>(sql, new { entityIds = entityIds, entityType = (int)entityType  }, commandType: CommandType.Text, buffered: true).ToList();
            }
		}
		
		/// <summary>
		/// This counts the live reaction rows, giving one row per entity and type. An entity with
		/// no reactions yields no rows, and UpdateMetrics relies on that to zero a count.
		/// </summary>
		public List<UserReactionCounter> CalcMetrics(List<long> entityIds, EntityTypes entityType){
			var sql=@"SELECT [EntityId] ,[EntityType],[Type], Count(*) AS Count FROM [dbo].[UserReactions] where [EntityId] IN @entityIds AND [EntityType]=@entityType GROUP BY [EntityId] ,[EntityType],[Type]";
            using (var db = GetConnection())
            {
                return
                    db.Query<UserReactionCounter>(sql, new { entityIds = entityIds, entityType = (int)entityType  }, commandType: CommandType.Text, buffered: true).ToList();
            }
		}

	}

}
