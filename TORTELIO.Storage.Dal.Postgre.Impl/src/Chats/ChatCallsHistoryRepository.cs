/*
 * Writes and reads the ChatCallsHistory table through Dapper. Save adds one row per saved action.
 * GetCallHistory returns every row stored for one chat call id, and GetCallMembers reduces those
 * rows to the distinct subject ids whose action type is 1 or 3. Each method opens its own
 * connection from the base class and disposes it before returning.
 */
using System.Collections.Generic;
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Contracts.V2.Calls;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ChatCallsHistoryRepository : RepositoryBase, IChatCallsHistoryRepository
    {
        public ChatCallsHistoryRepository(IConnectionProvider connectionProvider) : base(connectionProvider, Server.Dal.ConstsRepositories.R7StorageServerConnection)
        {
        }

        public void Save(ChatCallActionEntity action)
        {
            using (var connection = GetConnection())
            {
                // ActionType is cast to int, so the enum is stored as its numeric value. The 1 and
                // 3 filters in GetCallMembers and in ChatCallsRepository compare against that
                // stored number.
                connection.Execute("INSERT INTO public.\"ChatCallsHistory\" (\"GroupUid\", \"CallUid\", \"SubjectId\", \"ActionType\", \"ObjectId\", \"Time\", \"ChatCallId\")"
                    + "VALUES (:groupUid, :callUid, :subjectId, :actionType, :objectId, :time, :chatCallId)",
                    new
                    {
                        groupUid = action.GroupUid,
                        callUid = action.CallUid,
                        subjectId = action.SubjectId,
                        actionType = (int)action.ActionType,
                        objectId = action.ObjectId,
                        time = action.Time,
                        ChatCallId = action.ChatCallId
                    });
            }
        }

        public List<ChatCallActionEntity> GetCallHistory(string chatCallId)
        {
            using (var connection = GetConnection())
            {
                var result = connection.Query<ChatCallActionEntity>("SELECT \"GroupUid\", \"CallUid\", \"SubjectId\", \"ActionType\", \"ObjectId\", \"Time\", \"ChatCallId\" FROM public.\"ChatCallsHistory\" WHERE \"ChatCallId\" = :chatCallId",
                    new
                    {
                        chatCallId
                    });
                // The query has no ORDER BY, so rows come back in whatever order the database
                // returns. An unknown id yields an empty list rather than null.
                return result.ToList();
            }
        }

        public List<long> GetCallMembers(string chatCallId)
        {
            var parameters = new
            {
                chatCallId
            };
            using (var connection = GetConnection())
            {
                // DISTINCT makes a subject logged several times with type 1 or 3 appear only once.
                // For example, rows (5,1), (5,3) and (8,2) give [5].
                var result = connection.Query<long>("SELECT DISTINCT \"SubjectId\" FROM public.\"ChatCallsHistory\" WHERE \"ChatCallId\" = :chatCallId AND \"ActionType\" in (1,3) ",
                    parameters);
                return result.ToList();
            }
        }

    }
}
