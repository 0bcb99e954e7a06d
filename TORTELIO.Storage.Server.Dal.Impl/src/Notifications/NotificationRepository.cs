/*
 * Stores customer notifications in Notifications, the per-user delivery rows in NotificationUsers,
 * and each user's last read time in NotificationReads. Save creates notifications and assigns
 * their ids. Link then fans each one out to users, so it depends on ids that Save has already set.
 * GetSchedule moves Scheduled notifications to Arrived and returns them together with their
 * recipients. The read-side methods filter by user, by read date or by id, and
 * DeleteOldNotifications purges by Timestamp. Every method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Notifications
{
	public sealed class NotificationRepository : RepositoryBase, INotificationRepository
	{
		public NotificationRepository()
			:base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public List<NotificationInfo> Save(List<NotificationInfo> items)
		{
			var query = @"INSERT INTO [dbo].[Notifications]
						   ([Title]
						   ,[Text]
						   ,[Message]
						   ,[Type]
						   ,[StartDate]
						   ,[EndDate]
						   ,[CustomerId]
						   ,[State]
						   )
					 VALUES
						   (@Title
						   ,@Text
						   ,@Message
						   ,@Type
						   ,@StartDate
						   ,@EndDate
						   ,@CustomerId
						   ,@State
						   ); SELECT @@identity;";
			using (var connection = GetConnection())
			{
				foreach (var item in items)
				{
					// Only items with Id 0 are inserted. The new identity is written back into the
					// item.
					if (item.Id == 0)
					{
						// Title and Text go through ConstsRepositories.GetSubstring with limits of
						// 499 and 1024. A null Text stays null without that call. Type and State
						// are stored as integers.
						item.Id = connection.ExecuteScalar<long>(query, new
						{
							CustomerId = item.CustomerId,
							EndDate = item.EndDate,
							StartDate = item.StartDate,
							Type = (int)item.Type,
							State = (int)item.State,
							Title = ConstsRepositories.GetSubstring(item.Title, 499),
							Text = item.Text == null ? null : ConstsRepositories.GetSubstring(item.Text, 1024),
							Message = item.Message
						});
					}
				}
			}
			return items;
		}

		public void Link(List<NotificationInfo> items, List<long> userIds)
		{
			var query = @"INSERT INTO [dbo].[NotificationUsers]
				   ([UserId]
				   ,[NotificationId])
			 SELECT Id as UserId,@NotificationId FROM @ids";
			// The user ids are built once into a table-valued parameter of type
			// [dbo].[BigintIdsTable], and that parameter is reused for every notification in the
			// loop below.
			var bigintTable = userIds.Select(x => new { y = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]"); ;
			using (var connection = GetConnection())
			{				
				// There is one INSERT per notification, each adding a row per user. For example, 3
				// notifications and 10 users produce 30 NotificationUsers rows.
				foreach (var item in items)
				{
					connection.Execute(query, new
					{
						NotificationId = item.Id,
						ids = bigintTable
					});
				}
			}
		}

		public List<NotificationInfo> Get(User user, int offset, int count)
		{
			// offset and count are formatted into the SQL text rather than bound as parameters.
			// Rows are ordered newest Id first, so offset 20 with count 10 returns the 21st to
			// 30th newest notifications.
			string offsetSql = string.Format(" order BY [Id] desc OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offset, count);
			var query = @"SELECT  [Id]
							  ,[Title]
							  ,[Text]
							  ,[Message]
							  ,[Type]
							  ,[StartDate]
							  ,[EndDate]
							  ,[CustomerId]
							  ,[State]
							  ,[Timestamp]
						  FROM [dbo].[Notifications] with(nolock) WHERE [CustomerId]=@CustomerId " + offsetSql;
			using (var connection = GetConnection())
			{
				return connection.Query<NotificationInfo>(query, new { CustomerId = user.CustomerId }).ToList();
			}
		}

		public List<NotificationInfo> GetUnread(User user, DateTime? readDate)
		{
			// State comes from the user's NotificationUsers row, not from the notification itself.
			// The join keeps only notifications whose Timestamp is later than the read date.
			var query = @"SELECT  n.[Id]
							  ,n.[Title]
							  ,n.[Text]
							  ,n.[Message]
							  ,n.[Type]
							  ,n.[StartDate]
							  ,n.[EndDate]
							  ,n.[CustomerId]
							  ,nu.[State]
							  ,nu.[UserId]
							  ,n.[Timestamp]
						  FROM [dbo].[NotificationUsers] nu  with(nolock) 
						   INNER JOIN [dbo].[Notifications] n with(nolock) ON nu.[NotificationId]=n.[Id] AND n.[Timestamp]>@ReadDate
						WHERE nu.UserId=@userId ORDER BY  n.[Id] DESC";
			using (var connection = GetConnection())
			{
				// When no read date is given, the cutoff is one month before the current UTC time.
				return connection.Query<NotificationInfo>(query, new { userId = user.Id, readDate = readDate?? ( DateTime.UtcNow.AddMonths(-1)) }).ToList();
			}
		}

		public DateTime? GetReadDate(User user)
		{
			var query = @"SELECT [ReadDate]  FROM [dbo].[NotificationReads] with(nolock) WHERE UserId=@userId";
			using (var connection = GetConnection())
			{
				// This yields null when the user has no NotificationReads row.
				return connection.ExecuteScalar<DateTime?>(query, new { userId = user.Id });
			}
		}	

		public List<NotificationInfo> GetSchedule(int count)
		{
			// count is interpolated into TOP. Up to count Scheduled ids are gathered in ascending
			// order. Because of the inner join, only notifications linked to at least one user
			// qualify, and an id appears once per linked user. Both tables are then moved to the
			// next state, and the final select returns one row per notification and user pair,
			// already showing the new state.
			var query = "Declare @ids table(id bigint); " +
				               $"INSERT INTO @ids SELECT TOP({count})n.[Id] " +
			                $" FROM [dbo].[Notifications] n with(nolock)  INNER JOIN [dbo].[NotificationUsers] nu with(nolock) ON nu.[NotificationId]=n.[Id] WHERE n.[State] = @State Order by n.id asc;" +
			                @" UPDATE [Notifications] SET [State] =@NextState WHERE [Id] IN(SELECT Id from @ids); " +
			                @" UPDATE [NotificationUsers] SET [State] =@NextState WHERE [NotificationId] IN(SELECT Id from @ids);" +
			                @"SELECT n.[Id]
							  ,n.[Title]
							  ,n.[Text]
							  ,n.[Message]
							  ,n.[Type]
							  ,n.[StartDate]
							  ,n.[EndDate]
							  ,n.[CustomerId]
							  ,n.[State]
							  ,nu.[UserId]
							  ,n.[Timestamp]
						  FROM [dbo].[Notifications] n with(nolock) 
							INNER JOIN [dbo].[NotificationUsers] nu with(nolock) ON nu.[NotificationId]=n.[Id]
							WHERE n.[Id] IN(SELECT Id from @ids)";
			using (var connection = GetConnection())
			{
				// Picked notifications go from Scheduled to Arrived, so a later call does not pick
				// them again.
				return connection.Query<NotificationInfo>(query, new { State = (int)NotificationState.Scheduled, NextState = (int)NotificationState.Arrived }).ToList();
			}
		}

		public void MarkAsRead(User user, long id)
		{
			// Every link of the user with a NotificationId up to the given id is archived. For
			// example, id 50 archives notifications 1 through 50, not only 50.
			var query = @"UPDATE [dbo].[NotificationUsers]
					   SET [State] = @State      
					 WHERE [UserId] = @UserId AND [NotificationId]<=@maxid";
			using (var connection = GetConnection())
			{				
				connection.Execute(query, new { State=(int)NotificationState.Archived, userid=user.Id,maxid=id });
			}
		}
		public void DeleteOldNotifications(DateTime from)
		{
			using (var connection = GetConnection())
			{

				// The ids are captured once inside a transaction, so link rows and parent rows are
				// deleted for the same set, and the children before their parents. The Timestamp
				// bound is inclusive.
				connection.Execute(@"BEGIN TRANSACTION;
DECLARE @idsToDelete TABLE ([Id] BIGINT);
	INSERT INTO @idsToDelete 
		SELECT [Id] FROM [dbo].[Notifications] WHERE [Timestamp] <= @from;
	DELETE FROM [dbo].[NotificationUsers] FROM [dbo].[NotificationUsers] AS [NU] 
	    INNER JOIN @idsToDelete AS [IDE] ON [NU].[NotificationId] = [IDE].[Id];
	DELETE FROM [dbo].[Notifications] FROM [dbo].[Notifications] AS [N] 
	    INNER JOIN @idsToDelete AS [IDE] ON [N].[Id] = [IDE].[Id];
COMMIT TRANSACTION;",new {from = @from});
			}

		}

		public void UpdateReadDate(User user, DateTime? date)
		{
			// The insert runs only when the user has no row. The update then always runs, so a new
			// user's row is written twice with the same value.
			var query = @"
					INSERT INTO [dbo].[NotificationReads]
						   ([UserId]						   
						   ,[ReadDate])
					 SELECT @UserId ,@ReadDate  WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[NotificationReads] with(nolock) WHERE  [UserId]=@UserId);
					UPDATE [dbo].[NotificationReads] SET [ReadDate]=@ReadDate WHERE [UserId]=@UserId						   
";
			using (var connection = GetConnection())
			{
				// A null date records the current UTC time.
				connection.Execute(query, new { userId=user.Id, readDate = date??DateTime.UtcNow});
			}
		}
	}
}
