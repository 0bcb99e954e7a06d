/*
 * Stores chat messages and reads them back with filters. Save writes the message row and its text
 * into a separate contents table in one statement and puts the new id on the message. Get builds a
 * filtered, newest-first query that joins contents, the sender user and the contact to fill Text
 * and FromJid. UpdateStatus changes a message's status by id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class ChatMessageRepository : RepositoryBase, IChatMessageRepository
    {
        public ChatMessageRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }


        public ChatMessage Save(ChatMessage message)
        {
            using (var db = GetConnection())
            {

                // The CTE inserts the message and returns its Id, inserts the text row keyed by
                // that Id, and then selects the Id. Because this is one statement, both rows are
                // written or neither is. The passed message is changed in place and returned.
                message.Id = db.ExecuteScalar<long>(@"WITH ins AS (INSERT INTO public.""ChatMessages"" (""FromId"",  ""RoomId"",   ""Status"",   ""Date"",  ""IsEncrypt"",  ""Type"",""ExternalId"")  VALUES(:FromId,    :RoomId,     :Status,   :Date,   :IsEncrypt,   :Type,:ExternalId)  RETURNING ""Id""), txt AS (INSERT INTO public.""ChatMessageContents"" (""ChatMessageId"", ""Text"") SELECT ""Id"", :Text FROM ins) SELECT ""Id"" FROM ins;",
                    new
                    {

                        message.FromId,
                        message.Type,
                        message.Text,
                        message.Status,
                        message.RoomId,
                        message.Date,
                        message.IsEncrypt,
                        message.ExternalId
                    }, commandType: CommandType.Text);

            }
            return message;
        }
        public List<ChatMessage> Get(GetChatMessagesRequest request)
        {
            // Each filter that is set adds one condition, and the conditions are combined with
            // AND; a null filter is left out.
            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            if (request.Ids.FastAny())
            {
                conditions.Add("cm.\"Id\" IN(" + string.Join(",", request.Ids) + ")");
            }
            if (request.StartDate != null)
            {
                // StartDate is inclusive while EndDate is exclusive, so consecutive ranges do not
                // overlap.
                conditions.Add(@" cm.""Date"">=:startDate");
                parameters.Add("startDate", request.StartDate.Value);
            }
            if (request.EndDate != null)
            {
                conditions.Add(@" cm.""Date""<:EndDate");
                parameters.Add("EndDate", request.EndDate.Value);
            }

            if (request.UserId != null)
            {
                conditions.Add(@" cm.""FromId""=:UserId");
                parameters.Add("UserId", request.UserId);

            }

            if (request.RoomId != null)
            {
                conditions.Add(@" cm.""RoomId""=:RoomId");
                parameters.Add("RoomId", request.RoomId);

            }

            // sort order


            var order = @"ORDER BY cm.""Id"" DESC";

            // Count defaults to 20, and Offset is applied only when above zero. Example: Count
            // null and Offset 40 yield ORDER BY cm."Id" DESC OFFSET 40 LIMIT 20, which gives the
            // 41st to 60th newest messages.
            var top = $"{request.Count ?? 20}";
            if (request.Offset != null)
            {
                if (request.Offset > 0)
                {
                    order = $"{order} OFFSET {request.Offset.Value}";
                }
            }

            var query = @"SELECT cm.""Id"", cm.""ExternalId"", cm.""FromId"",
					  cm.""RoomId"",
					   cm.""Status"",
					  cm.""Date"",
					  cm.""IsEncrypt"",
					  cm.""Type"",
                     cmc.""Text"", 
                     c.""Jid"" as ""FromJid""
				FROM public.""ChatMessages"" AS cm  
                   INNER JOIN public.""ChatMessageContents"" 
                   AS  cmc  ON cmc.""ChatMessageId""=cm.""Id""
                    INNER JOIN public.""Users"" AS u  ON u.""Id""=cm.""FromId""
                    INNER JOIN public.""Contacts"" AS c
                        ON c.""Id""=u.""ContactId""
            " + SqlHelper.GetWhere(conditions, " AND ")
                  + " " + order
                  + " LIMIT " + top;

            using (var db = GetConnection())
            {
                return db
                    .Query<ChatMessage>(query, parameters, commandType: CommandType.Text)
                        .ToList();
            }
        }

        public void UpdateStatus(long id, ChatMessageStatus status, string text)
        {
            using (var connection = GetConnection())
            {
                // Sets the status of the message with this id; an unknown id changes nothing.
                connection.Execute(@"UPDATE public.""ChatMessages"" SET ""Status""= :status WHERE ""Id""=:Id; ", new { id, status });
            }

        }
    }
}
