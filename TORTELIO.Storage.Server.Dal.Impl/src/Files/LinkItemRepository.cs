/*
 * Keeps shared links in the SharedLinks table and expires them as they are read. Each link has a
 * Hash, built from its entity and link settings, which Save uses to find and reuse an existing
 * link with the same settings. CheckLink decides whether a link has expired and deletes it on the
 * spot. Most lookups call it, so reads can delete rows. The constructor runs Fix, which queries
 * and possibly rewrites rows, so each new instance touches the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using LinkItem = TORTELIO.Storage.Server.Dal.Files.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Dal.Files.LinkLifeTimeType;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
	public sealed class LinkItemRepository : RepositoryBase, ILinkItemRepository
	{
		/// <summary>
		/// Shared column list that every LinkItem query reuses; the filters are appended after the
		/// alias.
		/// </summary>
		static string _select = "SELECT [Id],[Hash],[Uid],[EntityId],[LifeTime],[Timestamp],[UserId],[AccessType],[EntityType],[Password],[ExpirationDate] FROM [dbo].[SharedLinks] doc WITH(nolock)";

		public LinkItemRepository () : base (ConstsRepositories.R7StorageServerConnection)
		{
			Fix ();
		}

		public void DeleteByHash (string hash)
		{
			const string sql = "DELETE FROM [dbo].[SharedLinks] {0}";
			var where = new List<string> {"[Hash] = @hash"};

			using (var connection = GetConnection ()) {
				connection.Execute (string.Format (sql, SqlHelper.GetWhere (where, " AND ")), new { hash }, commandType: CommandType.Text);
			}
		}

		public LinkItem Save (LinkItem item)
		{
			// Used only when the item already has an Id; it rewrites the settings and the Hash by
			// primary key.
			const string sqlUpdate = "UPDATE [dbo].[SharedLinks] SET [AccessType]=@AccessType,[ExpirationDate]=@ExpirationDate,[Password]=@Password,[Hash]=@hash WHERE [Id] = @id";
			const string sqlUpdateUp = "UPDATE [dbo].[SharedLinks] SET [AccessType]=@AccessType,[ExpirationDate]=@ExpirationDate,[Password]=@Password,[Uid]=@Uid WHERE [Hash] = @hash";
			// Updates by hash first. If no row matched (@@ROWCOUNT = 0), it inserts, guarded again
			// by NOT EXISTS. The final SELECT returns the Id of whichever row now holds the hash,
			// and ExecuteScalar reads it.
			const string sqlUpdate2 = sqlUpdateUp + @"
            
            
            IF @@ROWCOUNT = 0 BEGIN
                INSERT INTO [dbo].[SharedLinks]
				   ([Uid],[Hash]
				   ,[EntityId],[LifeTime],[UserId],[AccessType],[EntityType],[ExpirationDate],[Password])
			    SELECT 
				   @Uid,@Hash
				   ,@EntityId,@LifeTime,@UserId,@AccessType,@EntityType ,@ExpirationDate,@Password
                WHERE Not Exists (SELECT TOP 1 1 FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[Hash]=@hash)
            END 
            SELECT TOP 1 Id FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[Hash]=@hash
            ";

			var hash = GetHash (item);
			// GetLinkByHash deletes an expired or SingleCall link it finds, so such a link counts
			// as absent and a new row is created for this hash.
			var oldLink = GetLinkByHash (hash);

			using (var connection = GetConnection ()) {
				var uid = item.GetKey ();

				//save uid to link
				if (!String.IsNullOrEmpty (item.Uid)) {
					if (oldLink != null) {
						item.Uid = oldLink.Uid;
					}
					uid = item.Uid;
				} else {
					item.Uid = uid;
				}

				var pass = item.Password;

				var parameters = new {
					id = item.Id,
					uid,
					hash,
					item.EntityId,
					lifeTime = (int)item.LifeTime,
					accessType = (int)item.AccessType,
					entityType = (int)item.EntityType,
					item.UserId,
					item.ExpirationDate,
					Password = pass
				};

				//if Exist
				if (item.Id > 0) {
					// This branch does not return. Execution still reaches the sqlUpdate2
					// statement below, which updates by the new hash and reloads item.Id from the
					// row that holds it.
					connection.Query (sqlUpdate, parameters, commandType: CommandType.Text);
				} else
				//SharedLink in DB by hash exist
				if (oldLink != null) {
					oldLink.Version = item.Version;
					//if params changed
					if (oldLink.AccessType != item.AccessType || oldLink.Uid != uid) {
						//update access type
						connection.Query (sqlUpdateUp, parameters, commandType: CommandType.Text);
						oldLink.AccessType = item.AccessType;
					}
					// The existing link is returned as is, without the fresh read that GetLink
					// performs on the other paths.
					return oldLink;
				}
				//else create new
				else {
					item.Uid = uid;
				}

				item.Id = connection.ExecuteScalar<long> (sqlUpdate2, parameters, commandType: CommandType.Text);
			}

			//Delete Forever
			if (item.LifeTime == LinkLifeTimeType.SingleCall)
				return item;

			return GetLink (item.Id);
		}

		static string GetHash (LinkItem item)
		{
			// Null fields become empty segments. UserId and Uid are not part of the input, so
			// links with the same six settings share a hash even when different users made them.
			var inputString = $"{item.EntityId}_{item.LifeTime}_{item.EntityType}_{item.Password}_{item.ExpirationDate}_{item.AccessType}";
			return StringHelper.GetSha1Hash (inputString);
		}

		/// <summary>
		/// Returns true when the link has expired, and in that case has already deleted every row
		/// that carries its Uid, whatever the owner.
		/// </summary>
		bool CheckLink (LinkItem item)
		{
			var uid = item.Uid;
			var needRemove = false;

			//delete if date is exipre
			if (item.ExpirationDate.HasValue) {
				// An expiration date in the past removes the link for any lifetime type, including
				// those with no rule of their own below.
				if (item.ExpirationDate.Value < DateTime.UtcNow) {
					needRemove = true;
				}
			}

			switch (item.LifeTime) {
			case LinkLifeTimeType.SingleCall:
				// A SingleCall link counts as expired as soon as it is checked at all.
				needRemove = true;
				break;
			case LinkLifeTimeType.Week:
				if (item.Timestamp.AddDays (7) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			case LinkLifeTimeType.Day:
				if (item.Timestamp.AddDays (1) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			case LinkLifeTimeType.Year:
				if (item.Timestamp.AddYears (1) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			case LinkLifeTimeType.Month:
				if (item.Timestamp.AddMonths (1) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			case LinkLifeTimeType.OneHour:
				// The lifetime is measured from Timestamp against UtcNow. For example, a OneHour
				// link stamped 10:00 is removed at any check after 11:00.
				if (item.Timestamp.AddHours (1) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			case LinkLifeTimeType.FiveMinutes:
				if (item.Timestamp.AddMinutes (5) < DateTime.UtcNow) {
					needRemove = true;
				}
				break;
			// These types have no time limit of their own; only ExpirationDate can expire them.
			case LinkLifeTimeType.PassOrDate:
				break;
			case LinkLifeTimeType.Pass:
				break;
			case LinkLifeTimeType.Date:
				break;
			case LinkLifeTimeType.Private:
				break;
			}

			if (needRemove) {
				DeleteLink (uid);
			}
			return needRemove;
		}

		public void DeleteLink (long[] ids, EntityTypes type)
		{
			if (!ids.FastAny ()) {
				return;
			}
			const string sql = "DELETE FROM [dbo].[SharedLinks] {0}";
			var where = new List<string> {
				"[EntityId] IN (" + string.Join (",", ids) + ")",
				"[EntityType]=@type"
			};

			using (var connection = GetConnection ()) {
				connection.Execute (string.Format (sql, SqlHelper.GetWhere (where, " AND ")), new { type = (int)type }, commandType: CommandType.Text);
			}
		}

		public void Delete (long id)
		{
			const string sql = "DELETE FROM [dbo].[SharedLinks] {0}";
			// The numeric id is written into the statement text, so no parameters are passed.
			var where = new List<string> { "[Id]=" + id };

			using (var connection = GetConnection ()) {
				connection.Execute (string.Format (sql, SqlHelper.GetWhere (where, " AND ")), null, commandType: CommandType.Text);
			}
		}

		public void DeleteLink (string uid, User user = null)
		{
			const string sql = "DELETE FROM [dbo].[SharedLinks] {0}";
			var where = new List<string> {
				"[uid] = @uid",
			};
			// With no user given, every row with this uid is deleted, whoever owns it.
			if (user != null)
				where.Add ("[UserId] = @userId");

			using (var connection = GetConnection ()) {
				connection.Execute (string.Format (sql, SqlHelper.GetWhere (where, " AND ")), new { uid, userId = user?.Id }, commandType: CommandType.Text);
			}
		}

		public List<long> GetSharedEntities (List<long> ids, EntityTypes entityType)
		{
			// Returns the ids that have any user right, role right, or a shared link with lifetime
			// 10 or 11. UNION removes duplicate ids across the three sources.
			const string sql = @"SELECT Distinct ua.[EntityId] FROM [dbo].[UserAccessRights] ua with(nolock) 
                    WHERE  ua.[EntityType]=@type and ua.[EntityId] IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct ra.[EntityId] FROM [dbo].[RoleAccessRights] ra with(nolock) 
                    WHERE  ra.[EntityType]=@type and ra.[EntityId]  IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct sl.[EntityId] FROM [dbo].[SharedLinks] sl with(nolock) 
                    WHERE  sl.[EntityType]=@type and sl.[EntityId]  IN (SELECT id FROM @Ids) AND sl.[LifeTime] IN(10,11)";

			using (var connection = GetConnection ())
				return connection.Query<long> (sql, new { Ids = ids.ToDataTable ("Id").AsTableValuedParameter ("BigintIdsTable"), type = entityType }, commandType: CommandType.Text).ToList ();

		}

		public List<long> GetSharedEntities (List<long> ids, EntityTypes entityType, long userId)
		{
			// The userId filter applies only to UserAccessRights. Role rights and shared links
			// still match for any user.
			const string sql = @"SELECT Distinct ua.[EntityId] FROM [dbo].[UserAccessRights] ua with(nolock) 
                    WHERE ua.[UserId]=@userId AND ua.[EntityType]=@type and ua.[EntityId] IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct ra.[EntityId] FROM [dbo].[RoleAccessRights] ra with(nolock) 
                    WHERE  ra.[EntityType]=@type and ra.[EntityId]  IN (SELECT id FROM @Ids)
                    UNION SELECT Distinct sl.[EntityId] FROM [dbo].[SharedLinks] sl with(nolock) 
                    WHERE  sl.[EntityType]=@type and sl.[EntityId]  IN (SELECT id FROM @Ids) AND sl.[LifeTime] IN(10,11)";

			using (var connection = GetConnection ())
				return connection.Query<long> (sql, new { Ids = ids.ToDataTable ("Id").AsTableValuedParameter ("BigintIdsTable"), type = entityType, userId = userId }, commandType: CommandType.Text).ToList ();

		}

		public LinkItem GetLinkByHash (string hash)
		{
			var sql = $@"{_select}
                        WHERE [Hash]=@hash;";

			LinkItem item;
			using (var connection = GetConnection ())
				item = connection.Query<LinkItem> (sql, new { hash }, commandType: CommandType.Text).FirstOrDefault ();

			if (item == null)
				return null;

			// An expired link, and any SingleCall link, is deleted and reported as missing, so a
			// SingleCall link can never be read by hash.
			if (CheckLink (item)) {
				return null;
			}

			return item;
		}

		public LinkItem GetLink (string uid, AccessType? accessType = null)
		{
			var where = new List<string> {
				"[Uid]=@uid"
			};

			// The comparison operator comes from GetRightsCondition and is placed between the
			// column and the numeric access value.
			if (accessType != null)
				where.Add ($"[AccessType]{accessType.Value.GetRightsCondition()}{(int)accessType.Value}");

			var sql = $"{_select} {SqlHelper.GetWhere (where, " AND ")};";

			LinkItem item;
			using (var connection = GetConnection ())
				item = connection.Query<LinkItem> (sql, new { uid }, commandType: CommandType.Text).FirstOrDefault ();

			//remove bad links
			if (item == null)
				return null;

			// An expired link is deleted here and not returned. A SingleCall link is deleted on this
			// lookup but still returned to the caller once.
			if (CheckLink (item) && (item.LifeTime != LinkLifeTimeType.SingleCall || item.ExpirationDate < DateTime.UtcNow))
				return null;

			return item;
		}

		public LinkItem GetLink (long id)
		{
			var sql = $"{_select} WHERE [id]=@id;";

			LinkItem item;
			using (var connection = GetConnection ())
				item = connection.Query<LinkItem> (sql, new { id }, commandType: CommandType.Text).FirstOrDefault ();

			//remove bad links
			if (item == null)
				return null;

			// The result of CheckLink is ignored, so a link that this call has just deleted is
			// still returned.
			CheckLink (item);

			return item;
		}

		public List<LinkItem> GetLinks (long userId, EntityTypes? entityType = null)
		{
			var where = new List<string> { "[UserId]=@UserId" };

			if (entityType != null)
				where.Add ("[EntityType]=@entityType");

			// These rows do not pass through CheckLink, so expired links are returned and not
			// deleted.
			var sql = $" {_select} {SqlHelper.GetWhere (where, " AND ")};";
			using (var connection = GetConnection ())
				return connection.Query<LinkItem> (sql, new { UserId = userId, entityType = entityType != null? (int?)entityType : null }, commandType: CommandType.Text).ToList ();


		}

		/// <summary>
		/// Finds rows whose Uid still equals their Hash and gives them a hash built by GetHash.
		/// </summary>
		void Fix ()
		{
			var where = new List<string> { "[Uid]=[Hash]" };

			var sql = $" {_select} {SqlHelper.GetWhere (where, " AND ")} ;";

			List<LinkItem> items;
			using (var connection = GetConnection ())
				items = connection.Query<LinkItem> (sql, null, commandType: CommandType.Text).ToList ();

			foreach (var item in items) {
				// Links that have expired are deleted by CheckLink and skipped.
				if (CheckLink (item)) {
					continue;
				}
				if (item.Hash == item.Uid) {
					var hash = GetHash (item);
					//link with hash exist
					if (GetLinkByHash (hash) != null) {
						DeleteLink (item.Hash);
					} else {
						item.Hash = hash;
						// The item has an Id, so Save writes the new Hash by primary key.
						Save (item);
					}
				}
			}
		}

		public List<LinkItem> GetLinks (List<long> ids, EntityTypes entityType, long? userId, List<LinkLifeTimeType> lifeTimes)
		{
			var where = new List<string> ();

			if (userId.HasValue) {
				where.Add ("[UserId]=@UserId");
			}
			where.Add ("[EntityType]=@entityType");
			where.Add ("[EntityId] IN @ids");
			// With no lifetimes given, links of any lifetime are returned.
			if (lifeTimes.FastAny ())
				where.Add ("[LifeTime] IN (" + string.Join (",", lifeTimes.Select (x => (int)x)) + ")");

			var sql = $" {_select} {SqlHelper.GetWhere (where, " AND ")} ;";
			List<LinkItem> items;
			var checkedItems = new List<LinkItem> ();

			using (var connection = GetConnection ())
				items = connection.Query<LinkItem> (sql, new { ids, entityType = (int)entityType, UserId = userId }, commandType: CommandType.Text).ToList ();


			foreach (var item in items) {
				// Expired links are deleted as they are found and left out of the result.
				if (CheckLink (item))
					continue;
				checkedItems.Add (item);
			}

			return checkedItems;
		}
	}
}
