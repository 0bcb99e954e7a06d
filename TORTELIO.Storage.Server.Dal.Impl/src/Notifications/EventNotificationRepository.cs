/*
 * Reads and writes rows of the EventNotifications table through Dapper. Each method opens its own
 * connection from RepositoryBase.GetConnection and disposes it before returning. Save inserts only
 * new items and writes the generated ids back into them. The other methods look up, delete or
 * filter rows by hash, by entity id and type, by status and date, or by Id, and store enum
 * arguments as integers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Server.Dal.Impl.Notifications
{
	public sealed class EventNotificationRepository : RepositoryBase, IEventNotificationRepository
	{
		public EventNotificationRepository():base(ConstsRepositories.R7StorageServerConnection)
		{

		}

		public List<EventNotification> Save(List<EventNotification> items)
		{
			var query = @"INSERT INTO [dbo].[EventNotifications]
						   ([Date]
						   ,[EntityId]
						   ,[Hash]
						   ,[Status]
						  ,[Key]
						   ,[EntityType]
						   )
					 VALUES
						   (@Date
						   ,@EntityId
						   ,@Hash
						   ,@Status
						   ,@Key
						   ,@EntityType
						   ); SELECT @@identity;";
			using (var connection = GetConnection())
			{
				foreach (var item in items)
				{
					// A non-zero Id marks an item as already stored. Such items are skipped and
					// returned unchanged, so passing the same list to Save twice does not insert
					// duplicates.
					if (item.Id == 0)
					{
						// The trailing SELECT @@identity makes the statement return the new row's
						// identity. ExecuteScalar<long> reads it and stores it in the item, so the
						// returned list carries the database ids.
						item.Id = connection.ExecuteScalar<long>(query, new
						{
							Date = item.Date,
							EntityId = item.EntityId,
							Hash = item.Hash,
							Status = item.Status,
							Key = item.Key,
							EntityType = item.EntityType
						});
					}
				}
			}
			return items;
		}

		public EventNotification Get(string hash)
		{
			// The Id column is not in the select list, so the returned object's Id keeps its
			// default value.
			var query = @"SELECT [Date]
						   ,[EntityId]
						   ,[Hash]
						   ,[Status]
						   ,[Key]
						   ,[EntityType] FROM [dbo].[EventNotifications]  
						   WHERE [Hash]=@Hash ";
			using (var connection = GetConnection())
			{
				// This returns null when no row has the hash. When several rows share it, the
				// first row the server returns is used.
				return connection.Query<EventNotification>(query, new { Hash = hash }).ToList().FirstOrDefault();
			}
			
		}
		public void Delete(long id, EntityTypes entityTypes)
		{
			var query = @" DELETE FROM  [dbo].[EventNotifications]  WHERE [EntityId]=@id AND  [EntityType]=@entityType ";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new { id, entityType = (int)entityTypes });
			}
		}
		
		public List<EventNotification> GetNotifications(EventNotificationStatus status)
		{
			var query = @"SELECT [Id], [Date]
						   ,[EntityId]
						   ,[Hash]
						   ,[Status]
						   ,[Key]
						   ,[EntityType] FROM [dbo].[EventNotifications]  
						   WHERE [Date]>=@date AND [Status]=@status";
			using (var connection = GetConnection())
			{
				// The date parameter is the current UTC time, so only rows whose Date is now or
				// later and whose Status matches are returned.
				return connection.Query<EventNotification>(query, new { date = DateTime.UtcNow, status = (int)status }).ToList();
			}
		}
		public void UpdateStatus(long id, EventNotificationStatus status)
		{

			var query = @"UPDATE  [dbo].[EventNotifications]  SET [Status]=@Status WHERE [Id]=@id ";
			using (var connection = GetConnection())
			{
				connection.Query<EventNotification>(query, new { id, status = (int)status}).ToList();
			}
		}
	}
}
