/*
 * Exposes call operations over HTTP. Each action checks its query or body input, then hands the
 * work to the injected calls manager, acting as the CurrentUser that the base class supplies. The
 * call history action receives one page of calls from the manager. It then merges the calls that
 * have the same member set into one ShortHistoryCall, with a per-call duration in seconds.
 * Incoming calls and the full room list are serialized with Newtonsoft before they go to Ok, while
 * rooms and history are passed as objects. The sealed classes at the end hold the request and
 * response shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.V2.Calls;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class CallsController : BaseControllerV2Disabled
    {
        /// <summary>
        /// Call state is kept in the manager, not in the controller, so each request stands alone.
        /// </summary>
        private readonly IChatCallsManager _chatCallsManager;

        public CallsController(IChatCallsManager chatCallsManager)
        {
            _chatCallsManager = chatCallsManager;
        }

        /// <summary>
        /// Starts a one-to-one call: the member list is always the given user plus the caller, for
        /// example ["peer@x", "me@x"].
        /// </summary>
        [HttpGet]
        [Route("start")]
        public void StartCall(string userJid, string groupUid, string callUid, string type)
        {
            // Both null and empty strings are rejected, and each one raises ArgumentNullException.
            if (string.IsNullOrEmpty(userJid))
                throw new ArgumentNullException(nameof(userJid));
            if (string.IsNullOrEmpty(groupUid))
                throw new ArgumentNullException(nameof(groupUid));
            if (string.IsNullOrEmpty(callUid))
                throw new ArgumentNullException(nameof(callUid));

            // The parse ignores case, so any casing of a CallType member name matches;
            // Enum.TryParse also accepts numeric strings, even ones that no member defines.
            if (!Enum.TryParse(type, ignoreCase: true, out CallType t))
                throw new ArgumentException($"Unknown call type '{type}'");

            _chatCallsManager.StartCall(CurrentUser, groupUid, callUid, new List<string>{ userJid, CurrentUser.Jid }, t);
        }

        [HttpPost]
        [Route("start")]
        public void StartCalls([FromBody] StartCallRequest request)
        {
            // The null-conditional catches a null body here, so the later lines can use request
            // directly.
            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid))
                throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null)
                throw new Exception($"{nameof(request.Members)}");

            if (!Enum.TryParse(request.Type, ignoreCase: true, out CallType t))
                throw new ArgumentException($"Unknown call type '{request.Type}'");
            // List<string>.Contains compares ordinally, so a Jid that differs only in case is
            // appended again; the append changes the request's own list before it reaches the
            // manager.
            if (!request.Members.Contains(CurrentUser.Jid))
                request.Members.Add(CurrentUser.Jid);

            _chatCallsManager.StartCall(CurrentUser, request.GroupUid, request.CallUid, request.Members, t);
        }

        [HttpGet]
        [Route("stop")]
        public void StopCall(string groupUid, string callUid)
        {
            if (string.IsNullOrEmpty(groupUid))
                throw new ArgumentNullException(nameof(groupUid));
            if (string.IsNullOrEmpty(callUid))
                throw new ArgumentNullException(nameof(callUid));

            _chatCallsManager.StopCall(CurrentUser, groupUid, callUid);
        }

        [HttpPost]
        [Route("stop")]
        public void StopCalls(CallDeleteMembersRequest request)
        {
            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid))
                throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null)
                throw new Exception($"{nameof(request.Members)}");

            // Only the caller is taken out of the call; no other member is removed.
            _chatCallsManager.RemoveUserFromCall(CurrentUser, request.GroupUid, request.CallUid);
        }

        [HttpPost]
        [Route("DeleteMembers")]
        public void DeleteMembers([FromBody] CallDeleteMembersRequest request)
        {
            if (string.IsNullOrEmpty(request?.GroupUid))
                throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid))
                throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null)
                throw new Exception($"{nameof(request.Members)}");

            // Unlike the stop action, this passes the whole Members list so that the manager
            // removes those users from the room.
            _chatCallsManager.RemoveUsersFromCallRoom(CurrentUser, request.GroupUid, request.CallUid, request.Members);
        }

        [HttpGet]
        [Route("Incoming")]
        public IActionResult GetIncoming()
        {
            var incoming = _chatCallsManager.GetIncoming(CurrentUser);
            var resultGroup = new List<GroupIncomingCall>();
            // Each incoming record becomes one GroupIncomingCall, whose UserJid lists the Jid of
            // every participant.
            foreach (var inc in incoming)
            {
                resultGroup.Add(new GroupIncomingCall
                {
                    GroupUid = inc.RoomUid,
                    CallUid = inc.CallUid,
                    Type = inc.originalCallType,
                    UserJid = inc.Participants.Select(a => a.UserJid).ToList()
                });
            }
            var result = new List<object>();
            result.AddRange(resultGroup);
            // The body is a string that is already indented JSON, so it does not pass through the
            // configured output serializer as an object.
            return Ok(JsonConvert.SerializeObject(result, Formatting.Indented));
        }

        [HttpGet]
        [Route("Rooms")]
        public IActionResult GetRooms(int offset = 0, int pageSize = 20)
        {
            // The manager takes pageSize before offset, which is the reverse of this action's
            // parameter order.
            var res  = _chatCallsManager.GetRooms(CurrentUser, pageSize, offset);
            return Ok(res);
        }
        [HttpPost]
        [Route("CallHistory")]
        public IActionResult GetCallHistory([FromBody]GetCallHistoryRequest request)
        {
            // A null body and an empty Jid list are both rejected with ArgumentNullException.
            if (request?.UserJids == null || request.UserJids.Count == 0)
                throw new ArgumentNullException(nameof(request.UserJids));

            // Offset and PageSize come from the body and default to 0 when they are omitted; here
            // offset comes before pageSize.
            var calls = _chatCallsManager.GetCallHistory(CurrentUser, request.UserJids, request.Offset, request.PageSize);
            // group by members
            return Ok(ToGetCallHistoryResponse(calls));
        }

        /// <summary>
        /// Returns whole seconds, truncated by the cast. A call with no End is measured up to now,
        /// and a negative span is clamped to 0. Example: Start 10:00:00 and End 10:01:30.7 give 90.
        /// </summary>
        private int CalculateDuration(KeyValuePair<string, CallInfo> kv)
        {
            var end = kv.Value.End ?? DateTime.UtcNow;
            var durationTime = (int) (end - kv.Value.Start).TotalSeconds;
            if (durationTime < 0)
                durationTime = 0;
            return durationTime;
        }

        private GetCallHistoryResponse ToGetCallHistoryResponse(EnumerablePaging<CallInfo> info)
        {
            // Builds the grouping key by sorting the members and joining them with no separator,
            // so ["b","a"] and ["a","b"] both give "ab" and fall into one group.
            var callList = info.Data.Select(a =>
                    new KeyValuePair<string, CallInfo>(string.Join("", a.Members.OrderBy(x => x)), a))
                .ToList();

            var results = new  Dictionary<string, ShortHistoryCall>();
            foreach (var kv in callList)
            {
                // A later call with a known key only adds a history item, while the first call of
                // a key also sets Members, in that call's original order.
                if (results.ContainsKey(kv.Key))
                {
                    var durationTime = CalculateDuration(kv);
                    results[kv.Key]
                        .History
                        .Add(new CallHistory()
                        {
                            StartTime = kv.Value.Start,
                            Type = kv.Value.Type.ToString(),
                            Duration = durationTime
                        });
                }
                else
                {
                    var durationTime = CalculateDuration(kv);
                    results.Add(kv.Key, new ShortHistoryCall
                    {
                        Members = kv.Value.Members,
                        History = new List<CallHistory>
                        {
                            new CallHistory
                            {
                                Type = kv.Value.Type.ToString(),
                                StartTime = kv.Value.Start,
                                Duration = durationTime
                            }
                        }
                    });
                }
            }

            // TotalCount is copied unchanged from the manager's page, so it is not the number of
            // groups in Data.
            var response = new GetCallHistoryResponse()
            {
                TotalCount = info.TotalCount,
                Data = results.Values.ToList()
            };

            return response;
        }
        [HttpGet]
        [Route("getAll")]
        public IActionResult GetAll()
        {
            // Returns every room the manager holds, serialized as an indented JSON string; this
            // action applies no per-user filter.
            return Ok(JsonConvert.SerializeObject(_chatCallsManager.GetAllRooms(), Formatting.Indented));
        }
    }
    /// <summary>
    /// The body for CallHistory; UserJids must be non-empty.
    /// </summary>
    public sealed class GetCallHistoryRequest
    {
        public List<string> UserJids { get; set; }
        public int Offset { get; set; }
        public int PageSize { get; set; }
    }

    public sealed class StopCallRequest
    {
        public string GroupUid { get; set; }
        public List<string> MembersJid { get; set; }
    }

    /// <summary>
    /// The body for POST start. Type is parsed into CallType ignoring case, and the caller is
    /// appended to Members if absent.
    /// </summary>
    public sealed class StartCallRequest
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public List<string> Members { get; set; }
        public string CallUid { get; set; }
    }
    public sealed class GetHistoryCallResponse
    {
        public string Type { get; set; }
        public string GroupUid { get; set; }
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
        public int Duration { get; set; }
        public string OwnerJid { get; set; }
        public List<string> Members { get; set; }
    }
    /// <summary>
    /// Data holds one entry per distinct sorted member set found in the page.
    /// </summary>
    public sealed class GetCallHistoryResponse
    {
        public List<ShortHistoryCall> Data { get; set; }
        public int TotalCount { get; set; }
    }

    public sealed class ShortHistoryCall
    {
        public List<string> Members { get; set; }
        public List<CallHistory> History { get; set; }
    }

    /// <summary>
    /// Duration is in whole seconds and is never negative; Type is the CallType name.
    /// </summary>
    public sealed class CallHistory
    {
        public DateTime StartTime { get; set; }
        public int Duration { get; set; }
        public string Type { get; set; }
    }

    public sealed class PeerToPeerIncomingCall
    {
        public string UserJid { get; set; }
        public string GroupUid { get; set; }
        public string CallUid { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// UserJid holds the Jids of all participants, and Type is copied from the incoming record's
    /// originalCallType.
    /// </summary>
    public sealed class GroupIncomingCall
    {
        public List<string> UserJid { get; set; }
        public string GroupUid { get; set; }
        public string CallUid { get; set; }
        public string Type { get; set; }
    }
}
