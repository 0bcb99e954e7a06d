/*
 * Maintains the ChatCalls table: StartCall inserts an open row stamped with the current UTC time,
 * the EndCall overloads close it, and the query methods read calls by group, by one user or by a
 * set of users. The user-based queries look up ChatCallsHistory, so a call is listed for a user
 * only once a history row with ActionType 1 or 3 has been saved for that user under the call's
 * ChatCallId. The paged queries pass SqlHelper.ExecPaging a column list and a select template with
 * a {0} placeholder.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.V2.Calls;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public class ChatCallsRepository : RepositoryBase, IChatCallsRepository
	{
		public ChatCallsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public void StartCall(CallEntity call)
		{
			var parametrs = new
			{
				call.ChatCallId,
				call.GroupUid,
				call.CallUid,
				callType = (int) call.CallType,
				created = System.DateTime.UtcNow,
				initiatorId = call.InitiatorId
			};

			// Ended is written as NULL, which marks the call as open; both EndCall overloads only
			// touch rows where Ended IS NULL.
			var sql = @"INSERT INTO [dbo].[ChatCalls] ([GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId])
						 VALUES(@groupUid, @callUid, @callType, @created, NULL, @initiatorId, @chatCallId)";

			using (var connection = GetConnection())
				connection.Execute(sql, parametrs);
		}

		public void EndCall(CallEntity call)
		{
			var parametrs = new
			{
				ended = System.DateTime.UtcNow,
				groupUid = call.GroupUid,
				callUid = call.CallUid,
			};

			// The Ended IS NULL condition means a repeated end for the same GroupUid and CallUid
			// matches no rows and keeps the first end time; if several open rows share that pair,
			// all of them are closed.
			var sql = @"UPDATE [dbo].[ChatCalls] 
							SET [Ended] = @ended 
							WHERE [GroupUid] = @groupUid AND [CallUid] = @callUid AND [Ended] IS NULL";

			using (var connection = GetConnection()) {
				connection.Execute(sql, parametrs);
			}

		}
		/// <summary>
		/// Works like the other overload, but it finds the open row by ChatCallId instead of by
		/// GroupUid and CallUid.
		/// </summary>
		public void EndCall(string chatCallId)
		{
			var parametrs = new
			{
				ended = System.DateTime.UtcNow,
				chatCallId = chatCallId
			};

			var sql = @"UPDATE [dbo].[ChatCalls] 
							SET [Ended] = @ended 
							WHERE [ChatCallId] = @chatCallId AND [Ended] IS NULL";

			using (var connection = GetConnection()) {
				connection.Execute(sql, parametrs);
			}

		}

		public List<CallEntity> GetCallsByGroupUid(string groupUid)
		{
			var parametrs = new
			{
				groupUid
			};

			var sql = @"SELECT [Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId] , [ChatCallId]
						FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE [GroupUid] = @groupUid";

			using (var connection = GetConnection())
				return connection.Query<CallEntity>(sql, parametrs).ToList();
		}

        /// <summary>
        /// The inner query collects every ChatCallId where the user has a history row with
        /// ActionType 1 or 3. Because IN ignores duplicates, each call is returned once however
        /// many such rows exist. Results are ordered newest first by Created.
        /// </summary>
        public Common.Extensions.EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request)
		{
			var parametrs = new
			{
				userId = request.UserId
			};

			using (var connection = GetConnection())
				return SqlHelper.ExecPaging<CallEntity>(request.Paging, "[Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId]",
								   @" SELECT {0} 
					  FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE ChatCallId IN
						(SELECT [ChatCallId] 
						FROM [ChatCallsHistory] WITH (NOLOCK) 
						WHERE [SubjectId] = @userId AND [ActionType] IN (1, 3)) 
					ORDER BY [Created] DESC", connection, parametrs);
		}

		public Common.Extensions.EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request)
		{
			using (var connection = GetConnection())
			{
				var parameters = new DynamicParameters();
				// Duplicate user ids are removed before the ids are packed into a table-valued
				// parameter of type [dbo].[BigintIdsTable], whose Id column the query reads from
				// @ids. A call matches when any listed user has a qualifying history row, not all
				// of them; for example, ids 5, 5 and 7 become two rows, and a call with only user
				// 7 is returned.
				parameters.Add(
					"@ids",
					System.Linq.Enumerable.Distinct(request.UserIds).Select(id => new { Id = id }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]")
				);

				return SqlHelper.ExecPaging<CallEntity>(
					request.Paging,
					"[Id], [GroupUid], [CallUid], [CallType], [Created], [Ended], [InitiatorId], [ChatCallId]",
					@" SELECT {0} 
					  FROM [dbo].[ChatCalls] WITH (NOLOCK)
						WHERE ChatCallId IN
						(SELECT [ChatCallId] 
						FROM [ChatCallsHistory] WITH (NOLOCK) 
						WHERE [SubjectId] IN (SELECT [Id] FROM @ids) AND [ActionType] IN (1, 3)) 
					ORDER BY [Created] DESC",
					connection,
					parameters
				);
			}
		}
	}
}
