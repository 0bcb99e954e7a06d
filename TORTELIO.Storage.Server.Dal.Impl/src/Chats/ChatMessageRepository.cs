/*
 * Stores and reads chat messages in SQL Server through Dapper, with each method opening its own
 * connection from the base class. Save writes a message header row and its text row in one batch
 * and puts the new Id on the message. Get builds a filtered, newest-first page of messages joined
 * with their text and the sender's Jid. UpdateStatus changes a message's status and, when text is
 * given, replaces its content.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;


namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class ChatMessageRepository : RepositoryBase , IChatMessageRepository
	{
		public ChatMessageRepository() : base(ConstsRepositories.R7StorageServerConnection) { }

		public ChatMessage Save(ChatMessage message)
		{
			// The batch captures the new ChatMessages identity in @id, uses it as ChatMessageId
			// for the content row, and ends with select @id so that value is the batch's result.
			var query =
				@"DECLARE @id bigint; 
		INSERT INTO [dbo].[ChatMessages]
           ([FromId], 
            [RoomId], 
            [Status], 
            [Date], 
            [IsEncrypt], 
            [Type],[ExternalId])
           VALUES(@FromId, 
            @RoomId, 
            @Status, 
            @Date, 
            @IsEncrypt, 
            @Type,@ExternalId); select @id=@@identity; 

         INSERT INTO [dbo].[ChatMessageContents]
           ([ChatMessageId], 
            [Text])
           VALUES(@id, 
            @text
            ); select @id";

			using (var connection = GetConnection())
			{
				// ExecuteScalar reads the final select @id; the caller's message object is changed
				// in place and then returned.
				message.Id = connection.ExecuteScalar<long>(query,
					new
					{
						FromId = message.FromId,
						Type = message.Type,
						text = message.Text,
						Status= message.Status,
						RoomId = message.RoomId,
						Date = message.Date,
						IsEncrypt = message.IsEncrypt,
						ExternalId = message.ExternalId
					});
			}

			return message;
		}
		/// <summary>
		/// Each non-null filter adds one condition, plus a parameter where it uses one, and
		/// SqlHelper.GetWhere joins the conditions with AND. Ids are written into the SQL as
		/// literals, e.g. Ids {5, 7} gives cm.Id IN(5,7).
		/// </summary>
		public List<ChatMessage> Get(GetChatMessagesRequest request)
		{
			var sqlConditions = new List<string>();
			var parameters = new DynamicParameters();

			if (request.Ids.FastAny())
			{
				sqlConditions.Add("cm.Id IN(" + string.Join(",", request.Ids) + ")");
			}

			if (request.StartDate != null)
			{
				sqlConditions.Add(" cm.[Date]>=@startDate");
				parameters.Add("startDate", request.StartDate.Value);
			}

			if (request.EndDate != null)
			{
				sqlConditions.Add(" cm.[Date]<@EndDate");
				parameters.Add("EndDate", request.EndDate.Value);
			}

			if (request.UserId != null)
			{
				sqlConditions.Add(" cm.[FromId]=@UserId");
				parameters.Add("UserId", request.UserId);
			}

			if (request.RoomId != null)
			{
				sqlConditions.Add(" cm.[RoomId]=@RoomId");
				parameters.Add("RoomId", request.RoomId);
			}

			var order = "ORDER BY cm.Id DESC";

			// Count defaults to 20, e.g. Count null and Offset 40 gives ORDER BY cm.Id DESC OFFSET
			// 40 ROWS FETCH NEXT 20 ROWS ONLY with no TOP.
			string top= string.Format("TOP {0}", request.Count ?? 20);
			if (request.Offset != null)
			{
				if (request.Offset.Value > 0)
				{
					// The offset is appended after ORDER BY cm.Id DESC as OFFSET/FETCH in place of TOP;
					// zero or negative offsets are ignored.
					top = string.Empty;
					order = string.Format("{0} OFFSET {1} ROWS FETCH NEXT {2} ROWS ONLY", order, request.Offset.Value, request.Count ?? 20);
				}
			}

			// The selected columns include cm.Id, so returned messages carry their stored Id.
			var query = $@"SELECT {top} cm.[Id], cm.[FromId], 
            cm.[RoomId], 
            cm.[Status], 
            cm.[Date], 
            cm.[IsEncrypt], 
            cm.[Type],
			cmc.[Text],  c.Jid as FromJid
		  FROM [dbo].[ChatMessages] cm with(nolock) 
			INNER JOIN [dbo].[ChatMessageContents] cmc with(nolock) ON cmc.[ChatMessageId]=cm.Id
			INNER JOIN [dbo].[Users] u with(nolock) ON u.[Id]=cm.[FromId]
			INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
			{SqlHelper.GetWhere(sqlConditions, " AND ")} {order}";

			using (var connection = GetConnection())
			{
				// Dapper maps columns to ChatMessage by name, so the Jid column reaches it through
				// the FromJid alias.
				return connection.Query<ChatMessage>(query, parameters).ToList();
			}
		}

		/// <summary>
		/// The status is always updated; a null or empty text leaves the stored content unchanged.
		/// </summary>
		public void UpdateStatus(long id,ChatMessageStatus status,string text)
		{
			var query =
@"UPDATE [dbo].[ChatMessages]
             SET [Status]= @status
             WHERE [Id]=@Id;
			";

			using (var connection = GetConnection())
			{
				var q2 = string.IsNullOrEmpty(text) ? null :
						@"
							UPDATE ChatMessageContents WITH(SERIALIZABLE)
							SET Text= @text
							WHERE ChatMessageId = @id;
						";
				
				// When q2 is null, the concatenation yields only the status update, so one command
				// runs either one or both statements.
				connection.ExecuteScalar<long>(query + q2,
					new
					{
						id,
						status,
						text,
					});
			}
		}

	}
}
