/*
 * Keeps one reaction per user for each entity in "UserReactions" and keeps per-type totals for
 * each entity in "UserReactionMetrics". Add writes or changes a user's reactions and then calls
 * UpdateMetrics. UpdateMetrics uses CalcMetrics to count the live reactions, zeroes the stored
 * totals of types that no longer occur, and upserts the rest. Remove for one user also recounts,
 * while the other delete methods change only "UserReactions". GetMetrics reads the stored totals,
 * whereas CalcMetrics counts the reaction rows directly.
 */
using System;
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Reactions;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Reactions
{
    public sealed class  UserReactionRepository : RepositoryBase,IUserReactionRepository
    {
        public UserReactionRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
           
        }

        /// <summary>
        /// For each entity id, an insert adds the user's reaction when none exists for that entity
        /// and type, and the following UPDATE then sets Type. A user who reacts again with another
        /// type therefore keeps one row whose Type is replaced. The stored hash is built from
        /// entity id, entity type and user id, so it does not change with the reaction type.
        /// </summary>
        public void Add(long[] ids, long userId, EntityTypes entityType, int type)
        {
			using (var db = GetConnection()) {
	            foreach (var entityId in ids)
	            {
	                var hash = StringHelper.GetMd5(string.Format("{0}_{1}_{2}", entityId, entityType, userId));
	                const string s = "INSERT INTO public.\"UserReactions\" (\"EntityId\"	 ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\") "
					+" SELECT :EntityId,:EntityType,:Type ,:UserId,:Hash   "
					+" WHERE not Exists(SELECT \"Id\" FROM public.\"UserReactions\" uf "
					+" WHERE uf.\"EntityId\"=:EntityId AND uf.\"EntityType\"=:EntityType AND uf.\"UserId\"=:UserId); "
					//Обновляем
					+ "UPDATE public.\"UserReactions\" SET \"Type\"=:Type WHERE \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType AND \"UserId\"=:UserId;";
					db.Execute(s,new
	                {
						EntityId= entityId,
						EntityType=entityType,
						UserId=userId,
						Type=type,
						Hash=hash
	                }, commandType: CommandType.Text);

				}
            }
            // Totals are recounted after all the reactions are written, with the connection above
            // already closed.
            UpdateMetrics(ids, entityType, type);
        }

        public void UpdateMetrics(long[] ids, EntityTypes entityType, int type)
        {
            foreach (var entityId in ids)
            {
                // Set from each counter in turn.
                var count = 1;
                // Live counts per reaction type for this entity alone, grouped from
                // "UserReactions".
                var counters = CalcMetrics(new List<long> {entityId}, entityType);

                // Types that no reaction holds any more, such as the one a user changed from, are
                // set to 0.
                using (var db = GetConnection()) {
                    // With live counts for types 1 and 2, a stored type 3 row is set to 0. With no
                    // reactions left, the types array is empty, and every metrics row of the
                    // entity is zeroed because = ANY of an empty array is false.
                    db.Execute("UPDATE public.\"UserReactionMetrics\" SET \"Count\"=0 WHERE \"EntityId\"=:entityId AND \"EntityType\"=:entityType AND NOT (\"Type\" = ANY (:types))",
                        new {entityId, entityType, types = counters.Select(x => x.Type).ToArray()}, commandType: CommandType.Text);
                }

                foreach (var counter in counters)
                {
                    count = counter.Count;
                    var s = "INSERT INTO public.\"UserReactionMetrics\"(\"EntityId\",\"EntityType\",\"Type\",\"Count\")"
                            + " SELECT :EntityId, :EntityType,:Type,:count  "
                            + " WHERE not Exists(SELECT uf.\"EntityId\" FROM public.\"UserReactionMetrics\" uf " +
                            " WHERE uf.\"EntityId\"=:EntityId AND uf.\"EntityType\"=:EntityType AND uf.\"Type\"=:Type);";

                    // A row is inserted when none exists, and the existing row is then overwritten.
                    // For example, a third "type 2" reaction sets Count to 3.
                    s += "UPDATE public.\"UserReactionMetrics\" SET \"Count\"=:count WHERE \"EntityId\"=:EntityId AND "
                        + " \"EntityType\"=:EntityType AND \"Type\"=:Type";
                    using (var db = GetConnection()) {
                        db.Execute(s, new {entityId, entityType, type = counter.Type, count}, commandType: CommandType.Text);
                    }
                }
            }
        }

        public void Remove(long[] ids, long userId, EntityTypes entityType)
        {
            // An empty id array does nothing and skips the recount.
            if (!ids.FastAny()) return;

            var strIds = string.Join(",", ids);
			var s = "DELETE FROM public.\"UserReactions\" WHERE \"EntityId\" IN("+strIds+") AND \"EntityType\"=:EntityType AND \"UserId\"=:UserId;";
            using (var db = GetConnection()) {
                db.Execute(s, new { EntityType=entityType, UserId=userId }, commandType: CommandType.Text);
            }
            // Every type of these entities is recounted, so the removed reactions leave the counts.
            UpdateMetrics(ids, entityType, 0);
        }
			
        /// <summary>
        /// Deletes the reactions of every user on these entities. Unlike the per-user overload, it
        /// makes no UpdateMetrics call, so the stored totals stay as they were.
        /// </summary>
        public void Remove(List<long> ids, EntityTypes entityType)
        {
            if (!ids.FastAny()) return;

            var strIds = string.Join(",", ids);
			var s = "DELETE FROM public.\"UserReactions\" WHERE \"EntityId\" IN("+strIds+") AND \"EntityType\"=:EntityType;";
            using (var db = GetConnection()) {
                db.Execute(s, new { EntityType=(int)entityType }, commandType: CommandType.Text);
            }
        }

		/// <summary>
		/// Deletes every reaction of one user across all entity types, and the stored totals are
		/// not recounted.
		/// </summary>
		public void RemoveAll(long userId)
        {
            using (var db = GetConnection()) {
                db.Execute("DELETE FROM public.\"UserReactions\" WHERE \"UserId\"=:UserId;", 
					new { UserId=userId }, commandType: CommandType.Text);
            }
        }

		public void RemoveAll(long userId,EntityTypes entityType)
        {
            using (var db = GetConnection()) {
                db.Execute("DELETE FROM public.\"UserReactions\" WHERE \"UserId\"=:UserId AND \"EntityType\"=:EntityType;",
					new {
						UserId=userId,
						EntityType=(int)entityType
					 }, commandType: CommandType.Text);
            }
        }

		/// <summary>
		/// The user and entity type filters are always applied, and the entity id is added as a
		/// third condition only when it is given.
		/// </summary>
		public List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId)
        {
            var filter = new List<string> {"\"UserId\"=:userId AND \"EntityType\"=:entityType"};
            if (entityId != null) filter.Add("\"EntityId\" =:entityId");
			var s =" SELECT \"Id\" ,\"EntityId\" ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\",\"Timestamp\"  "
			+" FROM public.\"UserReactions\"  " +
            ""+SqlHelper.GetWhere(filter, " AND ")+"";
            using (var db = GetConnection()) {
                return db.Query<UserReaction>(s, new { userId, entityType = (int)entityType, entityId}, commandType: CommandType.Text).ToList();
            }
        }

        public List<UserReaction> Get(long userId)
        {
            using (var db = GetConnection()) {
				var s="SELECT \"Id\" ,\"EntityId\"	 ,\"EntityType\" ,\"Type\" ,\"UserId\",\"Hash\",\"Timestamp\""
				+ " FROM public.\"UserReactions\"  where \"UserId\"=:userId";
				return db.Query<UserReaction>(s, new { userId }, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Reads the stored totals from "UserReactionMetrics". An empty list returns an empty
        /// result with no query.
        /// </summary>
        public List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType)
        {
            if (!entityIds.FastAny()) return new List<UserReactionCounter>(0);
            var sql = "SELECT  \"EntityId\" ,\"EntityType\" ,\"Type\", \"Count\" FROM public.\"UserReactionMetrics\"  "
                + "where \"EntityId\" IN("+ string.Join(",", entityIds)+ ") AND \"EntityType\"=:entityType;";
            using (var db = GetConnection()) {
	            return db.Query<UserReactionCounter>(sql, new {entityType=(int)entityType}, commandType: CommandType.Text).ToList();
			}
        }

        /// <summary>
        /// Counts rows in "UserReactions" and returns one counter per entity and type that has at
        /// least one reaction. A type with no reactions gives no row, not a zero.
        /// </summary>
        public List<UserReactionCounter> CalcMetrics(List<long> entityIds, EntityTypes entityType)
        {
            if (!entityIds.FastAny()) return new List<UserReactionCounter>(0);
            var sql = "SELECT  \"EntityId\" ,\"EntityType\" ,\"Type\", Count(*) AS Count FROM public.\"UserReactions\"  "
                + "where \"EntityId\" IN("+ string.Join(",", entityIds)+ ") AND \"EntityType\"=:entityType "
                +"GROUP BY \"EntityId\" ,\"EntityType\" ,\"Type\"";
            using (var db = GetConnection()) {
	            return db.Query<UserReactionCounter>(sql, new {entityType=(int)entityType}, commandType: CommandType.Text).ToList();
			}
        }
    }
}
