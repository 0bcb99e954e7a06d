/*
 * Keeps the ChatCalls table, with one row per call and its creation and end times, and queries it
 * alone or together with ChatCallsHistory. StartCall inserts an open row with Ended left NULL.
 * Either EndCall overload stamps the end time on rows that are still open, matched by group and
 * call uid or by chat call id. The lookups return the calls of a group, or pages of calls in which
 * a given user or set of users has a history row with action type 1 or 3, newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.V2.Calls;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ChatCallsRepository : RepositoryBase, IChatCallsRepository
    {
        public ChatCallsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, Server.Dal.ConstsRepositories.R7StorageServerConnection)
        {
        }

        public void StartCall(CallEntity call)
        {
            using (var connection = GetConnection())
            {
                // Created comes from the server clock in UTC rather than from the entity. Ended is
                // written as NULL, so the row counts as open for EndCall.
                var sql = "INSERT INTO public.\"ChatCalls\" (\"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", \"InitiatorId\", \"ChatCallId\") VALUES(:groupUid, :callUid, :callType, :created, NULL, :initiatorId, :chatCallId)";
                
                connection.Execute(sql, new
                {
                    groupUid = call.GroupUid,
                    callUid = call.CallUid,
                    callType = (int)call.CallType,
                    created = DateTime.UtcNow,
                    initiatorId = call.InitiatorId,
                    chatCallId = call.ChatCallId
                });
            }
        }

        public void EndCall(CallEntity call)
        {
            var parameters = new
            {
                ended = DateTime.UtcNow,
                groupUid = call.GroupUid,
                callUid = call.CallUid
            };

            using (var connection = GetConnection())
            {
                // The Ended IS NULL condition makes a repeated EndCall on the same call update no
                // rows, so the first end time is kept.
                connection.Execute("UPDATE public.\"ChatCalls\" SET \"Ended\" = :ended " +
                                   "WHERE \"GroupUid\" =:groupUid AND \"CallUid\" =:callUid AND \"Ended\" IS NULL", parameters);
            }
        }
        public void EndCall(string chatCallId)
        {
            var parameters = new
            {
                ended = DateTime.UtcNow,
                chatCallId = chatCallId
            };
            using (var connection = GetConnection())
            {
                // This follows the same open-row rule as the overload above, but matches by
                // ChatCallId, so every still-open row with that id is closed.
                connection.Execute("UPDATE public.\"ChatCalls\" SET \"Ended\" = :ended WHERE \"ChatCallId\" = :chatCallId AND \"Ended\" IS NULL", parameters);
            }
        }
        public List<CallEntity> GetCallsByGroupUid(string groupUid)
        {
            var parameters = new {
                groupUid = groupUid
            };

            using (var connection = GetConnection())
            {
                // There is no ORDER BY, so calls of a group come back in database order.
                var result = connection.Query<CallEntity>("SELECT \"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", \"InitiatorId\" , \"ChatCallId\"" +
                                                          " FROM public.\"ChatCalls\"  WHERE \"GroupUid\" = :groupUid", parameters);
                return result.ToList();
            }
        }

        public EnumerablePaging<CallEntity> GetCallsByUserId(GetUserCallsRequest request)
        {
            var parameters = new
            {
                userId = request.UserId
            };
            
            using (var connection = GetConnection())
            {
                // The column list and a template with a {0} slot are passed to
                // SqlHelper.ExecPaging together with the request's paging settings. The subquery
                // keeps the calls in which the user has a history row with action type 1 or 3.
                var ext = SqlHelper.ExecPaging<CallEntity>(request.Paging, "\"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", \"InitiatorId\", \"ChatCallId\"", " SELECT {0}  FROM public.\"ChatCalls\"" +
                                                                                                                                                                                      "WHERE \"ChatCallId\" IN(SELECT \"ChatCallId\" FROM \"ChatCallsHistory\"" +
                                                                                                                                                                                      "WHERE \"SubjectId\" = :userId AND \"ActionType\" IN (1, 3))" +
                                                                                                                                                                                      "  ORDER BY \"Created\" DESC", connection, parameters);
                return ext;
            }
        }

        public EnumerablePaging<CallEntity> GetCallsByParticipants(GetCallsByParticipantsRequest request)
        {
            using (var connection = GetConnection())
            {
                var parameters = new DynamicParameters();
                // Duplicate ids are dropped and the rest are written straight into the SQL text,
                // which is why the DynamicParameters object stays empty. For example, ids [5, 7,
                // 5] give IN (5,7), so a call matches when any one of those users has a matching
                // history row.
                var userIdsPart = string.Join(",", request.UserIds.Distinct());
                
                var ext = SqlHelper.ExecPaging<CallEntity>(request.Paging,
                    "\"Id\", \"GroupUid\", \"CallUid\", \"CallType\", \"Created\", \"Ended\", \"InitiatorId\", \"ChatCallId\"",
                    " SELECT {0} FROM public.\"ChatCalls\" "
                    +" WHERE \"ChatCallId\" IN (SELECT \"ChatCallId\" FROM public.\"ChatCallsHistory\""
                    + " WHERE \"SubjectId\" IN (" +userIdsPart+ ")" 
                    + " AND \"ActionType\" IN (1, 3)) "
                    + " ORDER BY \"Created\" DESC", connection, parameters);
                return ext;
            }
        }
    }
}
