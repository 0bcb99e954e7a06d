/*
 * Saves chat call actions as rows in ChatCallsHistory and reads them back by ChatCallId, either as
 * the full action list or as the distinct SubjectIds of rows with ActionType 1 or 3. Each method
 * gets its own connection from GetConnection and disposes it after one command.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.V2.Calls;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public class ChatCallsHistoryRepository : RepositoryBase, TORTELIO.Storage.Server.Contracts.V2.Calls.IChatCallsHistoryRepository
	{

		public ChatCallsHistoryRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public void Save(ChatCallActionEntity action)
		{
			var parametrs = new
			{
				action.GroupUid,
				action.CallUid,
				action.SubjectId,
				actionType = (int) action.ActionType,
				action.ObjectId,
				action.Time,
				action.ChatCallId
			};

			var sql = @"INSERT INTO [dbo].[ChatCallsHistory] ([GroupUid], [CallUid], [SubjectId], [ActionType], [ObjectId], [Time], [ChatCallId])
							VALUES (@groupUid, @callUid, @subjectId, @actionType, @objectId, @time, @chatCallId)";

			using (var connection = GetConnection())
				connection.Execute(sql, parametrs);
		}

		public List<ChatCallActionEntity> GetCallHistory(string chatCallId)
		{
			var sql = @"SELECT [GroupUid], [CallUid], [SubjectId], [ActionType], [ObjectId], [Time], [ChatCallId]
							FROM [dbo].[ChatCallsHistory] WITH (NOLOCK)
							WHERE [ChatCallId] = @chatCallId";

			var parametrs = new { chatCallId };

			using (var connection = GetConnection())
				return connection.Query<ChatCallActionEntity>(sql, parametrs).ToList();
		}

		public List<long> GetCallMembers(string chatCallId)
		{
			// DISTINCT collapses repeated rows, so a subject with several qualifying actions in
			// one call is returned once; an unknown chatCallId yields an empty list.
			var sql = @"SELECT DISTINCT[SubjectId] 
							FROM [dbo].[ChatCallsHistory] WITH (NOLOCK)
							WHERE [ChatCallId] = @chatCallId AND [ActionType] in (1,3) ";

			var parametrs = new { chatCallId };

			using (var connection = GetConnection())
				return connection.Query<long>(sql, parametrs).ToList();
		}
    }
}
