/*
 * Keeps live call rooms in an in-memory dictionary keyed by group and call uid, and mirrors each
 * lifecycle step into the calls repository (start and end) and the history repository (created,
 * invited, entered, leaved, removed). StartCall either joins an existing room or builds a new one,
 * and CreateNewCall registers it, records the start and pushes invites over the bus. Stop and
 * remove operations change participant statuses, and TryRemoveEmptyRoom ends the call once fewer
 * than two participants count as active. GetRooms and GetCallHistory read finished and running
 * calls from the repositories instead of from memory. A timer evicts rooms by age.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.V2.Calls;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Services.Chats.Impl
{
	public class ChatCallsManager : IChatCallsManager
	{
		/// <summary>
		/// Live rooms keyed by GetCallRoomKey, for example "g1_c7". Only the in-memory copy lives
		/// here; the repositories keep the persisted call.
		/// </summary>
		private readonly ConcurrentDictionary<string, CallRoom> _callRooms;
		private readonly Timer _clearTimer;
		/// <summary>
		/// Room age limit in seconds: 43200 is 12 hours. The timer period is half of it, 1000 *
		/// 43200 / 2 = 21,600,000 ms, which is 6 hours.
		/// </summary>
		private int _clearThresoldSeconds = 43200;
		private readonly IRabbitMqService _bus;
		private readonly IChatCallsRepository _callsRepository;
		private readonly IChatCallsHistoryRepository _callsHistoryRepository;
		private readonly IUserRepository _userRepository;

		public ChatCallsManager (IRabbitMqService bus, IChatCallsRepository callsRepository, IChatCallsHistoryRepository callsHistoryRepository, IUserRepository userRepository)
		{
			_bus = bus;
			_callsRepository = callsRepository;
			_callsHistoryRepository = callsHistoryRepository;
			_userRepository = userRepository;

			_callRooms = new ConcurrentDictionary<string, CallRoom> ();
			// A due time of 0 makes the first sweep run at once, on a thread-pool thread, while
			// the constructor is still running.
			_clearTimer = new Timer (ClearTimerCallback, null, 0, 1000 * _clearThresoldSeconds / 2);
		}

		public void StartCall(User contextUser, string groupUid, string callUid, List<string> participantList, CallType callType)
		{
			CallRoom room;

			// A second StartCall for the same group and call becomes a Join, so it never reaches
			// CreateNewCall's duplicate-key exception.
			if (_callRooms.TryGetValue (GetCallRoomKey (groupUid, callUid), out room)) {
				Join (room, contextUser);
				return;
			}

			// This adds the caller to the list the caller passed in, so the caller sees the
			// change.
			if (!participantList.Contains (contextUser.Jid)) {
				participantList.Add(contextUser.Jid);
			}

			// The starter is Active and everyone else is WaitingForInvite; NotificateUsers relies
			// on that status to pick who receives a push.
			var newRoom = new CallRoom () {
				Participants = participantList.Select (a => new CallRoomParticipant {
					UserJid = a,
					Status = a == contextUser.Jid ? CallRoomParticipantStatus.Active : CallRoomParticipantStatus.WaitingForInvite,
					AddedToGroupTime = DateTime.UtcNow
				}).ToList (),
				RoomUid = groupUid,
				CallType = callType.ToCallChatTypes(),
				CreateTime = DateTime.UtcNow,
				InitiatorJid = contextUser.Jid,
				InitiatorId = contextUser.Id,
				originalCallType = callType.ToString(),
				CallUid = callUid
			};

			CreateNewCall (newRoom);
		}

		public void StopCall(User contextUser, string groupUid, string callUid)
		{
			var callKey = GetCallRoomKey(groupUid, callUid);
			CallRoom room;

			if (_callRooms.TryGetValue(callKey, out room)) {
				// When the initiator stops the call, it ends for everyone; anyone else only
				// leaves.
				if (room.InitiatorId == contextUser.Id) {
					RemoveAllUsers(contextUser, groupUid, callUid, room);
				} else {
					var activeCallParticipant = room.Participants.FirstOrDefault(a => a.UserJid == contextUser.Jid);

					// A user who is not in the room changes nothing and writes no history.
					if (activeCallParticipant != null) {
						activeCallParticipant.Status = CallRoomParticipantStatus.Leaved;
						_callsHistoryRepository.Save(new ChatCallActionEntity {
							ChatCallId = callKey,
							GroupUid = groupUid,
							CallUid = callUid,
							SubjectId = contextUser.Id,
							ActionType = ActionType.Leaved,
							ObjectId = contextUser.Id,
							Time = DateTime.UtcNow
						});
					}
				}

				TryRemoveEmptyRoom(groupUid, callUid, room);
			} else {
				// With no live room, for example after the timer evicted it, the repository call
				// is still ended so it does not stay open.
				_callsRepository.EndCall (GetCallRoomKey (groupUid, callUid));
			}
		}

		public void RemoveUsersFromCallRoom (User contextUser, string groupUid, string callUid, List<string> membersToRemove)
		{
			CallRoom room;
			var key = GetCallRoomKey (groupUid, callUid);

			if (!_callRooms.TryGetValue (key, out room))
			{
				throw new ArgumentException("There is no such calls with GroupUid " + groupUid + " and CallUid " + callUid);
			}

			// Only the initiator may remove members; the check compares user ids, not jids.
			if (room.InitiatorId != contextUser.Id)
				throw new AccessDeniedException ("You have no rights to delete members");

			// Removing the initiator ends the whole call through RemoveAllUsers; the per-member
			// loop below still runs on the same room object.
			if (membersToRemove.Contains (room.InitiatorJid)) {
				RemoveAllUsers (contextUser, groupUid, callUid, room);
			}

			var users = room.Participants.Where (a => membersToRemove.Contains (a.UserJid)).ToList ();
			// Maps jid to user id for the history rows. If the user repository returns no user for
			// a selected jid, the indexer below throws.
			var usersDictionary = _userRepository.GetByJids (users.Select (a => a.UserJid)).ToDictionary(a => a.Jid, b => b.Id);

			foreach (var u in users) {
				u.Status = CallRoomParticipantStatus.Removed;

				_callsHistoryRepository.Save(new ChatCallActionEntity {
					ChatCallId = key,
					GroupUid = groupUid,
					CallUid = callUid,
					SubjectId = contextUser.Id,
					ActionType = ActionType.Removed,
					ObjectId = usersDictionary[u.UserJid],
					Time = DateTime.UtcNow
				});
			}

			TryRemoveEmptyRoom (groupUid, callUid, room);
		}

		public void RemoveUserFromCall(User contextUser, string groupUid, string callUid)
		{
			CallRoom room;
			var key = GetCallRoomKey (groupUid, callUid);

			if (!_callRooms.TryGetValue(key, out room)) {
				throw new ArgumentException("There is no such calls with GroupUid " + groupUid + " and CallUid " + callUid);
			}

			// When the initiator leaves, RemoveAllUsers ends the call first, and the leave is
			// still recorded below.
			if (contextUser.Jid == room.InitiatorJid) {
				RemoveAllUsers (contextUser, groupUid, callUid, room);
			}

			var activeCallParticipant = room.Participants.FirstOrDefault(a => a.UserJid == contextUser.Jid);

			if (activeCallParticipant == null) {
				return;
			}

			activeCallParticipant.Status = CallRoomParticipantStatus.Leaved;

			_callsHistoryRepository.Save(new ChatCallActionEntity {
				ChatCallId = key,
				GroupUid = groupUid,
				CallUid = callUid,
				SubjectId = contextUser.Id,
				ActionType = ActionType.Leaved,
				ObjectId = contextUser.Id,
				Time = DateTime.UtcNow
			});

			TryRemoveEmptyRoom (groupUid, callUid, room);
		}

		public List<CallRoom> GetIncoming (User user)
		{
			// Returns every live room where this user's participant entry has IsIncoming set;
			// nothing is read from the repositories.
			var rooms = _callRooms.Values.Where (a =>
				a.Participants.Where(b => b.IsIncoming).Select(b => b.UserJid).Contains (user.Jid));

			return rooms.ToList ();
		}

		public EnumerablePaging<CallInfo> GetRooms (User user, int pageSize, int offset)
		{
			var pagination = new QueryPaging
			                 {
				                 Offset = offset,
				                 PageSize = pageSize
			                 };

			var result = _callsRepository.GetCallsByUserId (new GetUserCallsRequest
			{
				Paging = pagination,
				UserId = user.Id
			});

			var roomsStatistics = new List<CallInfo>();

			foreach (var room in result.Data)
			{
				// Each call on the page costs one history lookup and one user lookup. Members are
				// whoever the history records, not only the current room participants.
				var callMembersIds = _callsHistoryRepository.GetCallMembers(room.ChatCallId);
				var callMembers = _userRepository.Get(callMembersIds).ToList();

				roomsStatistics.Add (new CallInfo
				{
					GroupUid = room.GroupUid,
					CallUid = room.CallUid,
					Start = room.Created,
					End = room.Ended,
					Duration = GetCallDuration(room.Created, room.Ended),
					OwnerJid = callMembers.FirstOrDefault(a => a.Id == room.InitiatorId)?.Jid,
					Type = room.CallType.ToCallChatTypes (),
					Members = callMembers.Select(a => a.Jid).ToList()
				}); 
			}

			return new EnumerablePaging<CallInfo>
			       {
				       TotalCount = result.TotalCount,
				       Data = roomsStatistics
			       };
		}

		public EnumerablePaging<CallInfo> GetCallHistory (User user, List<string> userJids, int offset, int pageSize)
		{
			// The requesting user is always one of the participants searched for, and the passed
			// list is changed to include them.
			if (!userJids.Contains (user.Jid))
				userJids.Add (user.Jid);

			var users = _userRepository.GetByJids (userJids).ToList();
			var paging = new QueryPaging
			             {
				             PageSize = pageSize,
				             Offset = offset
			             };
			var requestEntity = new GetCallsByParticipantsRequest
			                    {
				                    Paging = paging,
				                    UserIds = users.Select (a => a.Id).ToList()
			                    };

			var response = _callsRepository.GetCallsByParticipants (requestEntity);
			var roomsStatistics = new List<CallInfo> ();

			// The result holds a reference to roomsStatistics, so the rows the loop adds later
			// appear in it.
			var processedResponse = new EnumerablePaging<CallInfo>
			                        {
				                        TotalCount = response.TotalCount,
				                        Data = roomsStatistics
			                        };

			foreach (var room in response.Data) {
				var callMembersIds = _callsHistoryRepository.GetCallMembers(room.ChatCallId);
				var callMembers = _userRepository.Get(callMembersIds).ToList();

				roomsStatistics.Add (new CallInfo {
					GroupUid = room.GroupUid,
					CallUid = room.CallUid,
					Start = room.Created,
					End = room.Ended,
					Duration = GetCallDuration(room.Created, room.Ended),
					OwnerJid = callMembers.FirstOrDefault(a => a.Id == room.InitiatorId)?.Jid,
					Type = room.CallType.ToCallChatTypes (),
					Members = callMembers.Select(a => a.Jid).ToList()
				}); 
			}

			return processedResponse;
		}

		public List<CallRoom> GetAllRooms ()
		{
			return _callRooms.Values.ToList ();
		}

		private int GetCallDuration(DateTime start, DateTime? end)
		{
			// An open call (null end) is measured up to now. For example, a start of 10:00:00 and
			// an end of 10:01:30 give 90; the cast truncates fractions.
			return (int) ((end ?? DateTime.UtcNow) - start).TotalSeconds;	
		}

		private void TryRemoveEmptyRoom (string groupUid, string callUid, CallRoom room)
		{
			// The room stays open only while at least two participants are IsTheoreticallyActive.
			// With one or zero it is closed.
			var activeParticipants = room.Participants.Where (a => a.IsTheoreticallyActive).ToList ();

			if (activeParticipants.Count >= 2)
				return;
			
			foreach (var participant in activeParticipants) {
				// Each remaining participant gets a Removed history row; participants with no user
				// record are skipped.
				var user = _userRepository.GetByJids (new [] { participant.UserJid })?.FirstOrDefault();

				if (user != null) {
					_callsHistoryRepository.Save (new ChatCallActionEntity {
						ChatCallId = GetCallRoomKey (groupUid, callUid),
						GroupUid = groupUid,
						CallUid = callUid,
						SubjectId = 72L,
						ActionType = ActionType.Removed,
						ObjectId = user.Id,
						Time = DateTime.UtcNow
					});
				}
			}

			// The repository call is ended before the room leaves the dictionary.
			_callsRepository.EndCall (GetCallRoomKey (room.RoomUid, room.CallUid));
			_callRooms.TryRemove (GetCallRoomKey (groupUid, callUid), out room);
		}

		/// <summary>
		/// Ends the call for everyone. Each participant found by jid gets a Removed row with the
		/// acting user as subject, whatever that participant's status, and then the call ends in
		/// the repository and the room leaves memory.
		/// </summary>
		private void RemoveAllUsers (User contextUser, string groupUid, string callUid, CallRoom room)
		{
			var users = _userRepository.GetByJids (room.Participants.Select (a => a.UserJid));

			foreach (var user in users) {
				_callsHistoryRepository.Save (new ChatCallActionEntity {
					ChatCallId = GetCallRoomKey (groupUid, callUid),
					GroupUid = groupUid,
					CallUid = callUid,
					SubjectId = contextUser.Id,
					ActionType = ActionType.Removed,
					ObjectId = user.Id,
					Time = DateTime.UtcNow
				});
			}
				
			_callsRepository.EndCall (GetCallRoomKey (groupUid, callUid));
			CallRoom removedRoom;
			_callRooms.TryRemove (GetCallRoomKey (groupUid, callUid), out removedRoom);
		}

		/// <summary>
		/// Blocked users are refused, and an already Active user returns without a history row. Any
		/// other known user becomes Active again and is logged as Entered; an unknown user is
		/// appended as Active.
		/// </summary>
		public void Join (CallRoom room, User user)
		{
			var callRoomParticipant = room.Participants.FirstOrDefault (a => a.UserJid == user.Jid);

			if (callRoomParticipant != null) {
				if (callRoomParticipant.Status == CallRoomParticipantStatus.Blocked)
					throw new AccessDeniedException ("You have been blocked");
				if (callRoomParticipant.Status == CallRoomParticipantStatus.Active)
					return;

				callRoomParticipant.Status = CallRoomParticipantStatus.Active;

				_callsHistoryRepository.Save (new ChatCallActionEntity {
					ChatCallId = GetCallRoomKey (room.RoomUid, room.CallUid),
					GroupUid = room.RoomUid,
					CallUid = room.CallUid,
					SubjectId = user.Id,
					ActionType = ActionType.Entered,
					ObjectId = user.Id,
					Time = DateTime.UtcNow
				});

				return;
			}

			room.Participants.Add (new CallRoomParticipant () {
				UserJid = user.Jid, Status = CallRoomParticipantStatus.Active, AddedToGroupTime = DateTime.UtcNow
			});

			_callsHistoryRepository.Save (new ChatCallActionEntity {
				ChatCallId = GetCallRoomKey (room.RoomUid, room.CallUid),
				GroupUid = room.RoomUid,
				CallUid = room.CallUid,
				SubjectId = user.Id,
				ActionType = ActionType.Entered,
				ObjectId = user.Id,
				Time = DateTime.UtcNow
			});
		}

		public void CreateNewCall (CallRoom room)
		{
			var key = GetCallRoomKey (room);

			// This check gives a clear exception for an existing key. If another thread adds the
			// key between this check and TryAdd, TryAdd returns false and nothing is saved or
			// notified.
			if (_callRooms.ContainsKey (key)) {
				throw new ArgumentException ("Room " + key + " already exists!");
			}

			if (_callRooms.TryAdd (key, room)) {
				// History is written before invites go out, and NotificateUsers changes statuses
				// afterwards.
				SaveStartActionToRepository (room);
				NotificateUsers (room);
			}
		}

		private void SaveStartActionToRepository (CallRoom room)
		{
			// Persists the call first, then writes one history row per participant that resolves
			// to a user: Created for the initiator, and Invited for everyone else with the
			// initiator as subject.
			_callsRepository.StartCall (room.ToCallEntity ());
			var users = _userRepository.GetByJids (room.Participants.Select (a => a.UserJid));

			foreach (var user in users) {
				if (user.Id == room.InitiatorId) {
					_callsHistoryRepository.Save (new ChatCallActionEntity {
						ChatCallId = GetCallRoomKey (room.RoomUid, room.CallUid),
						GroupUid = room.RoomUid,
						CallUid = room.CallUid,
						SubjectId = user.Id,
						ActionType = ActionType.Created,
						ObjectId = user.Id,
						Time = DateTime.UtcNow
					});
				}
				else {
					_callsHistoryRepository.Save (new ChatCallActionEntity {
						ChatCallId = GetCallRoomKey (room.RoomUid, room.CallUid),
						GroupUid = room.RoomUid,
						CallUid = room.CallUid,
						SubjectId = room.InitiatorId,
						ActionType = ActionType.Invited,
						ObjectId = user.Id,
						Time = DateTime.UtcNow
					});
				}
			}
		}

		private void NotificateUsers (CallRoom room)
		{
			// Each waiting participant gets its own message addressed to its jid, and is then
			// marked Invited so a later pass does not invite it again.
			foreach (var participant in room.Participants.Where(a => a.Status == CallRoomParticipantStatus.WaitingForInvite).ToList()) {
				_bus.Publish(new CallPushNotificationMessage {
					RoomUid = room.RoomUid,
					CallUid = room.CallUid,
					CallType = room.CallType,
					InitiatorJid = room.InitiatorJid,
					Participants = room.Participants.Where(a => a.Status == CallRoomParticipantStatus.Active).Select(a => a.UserJid).ToList(),
					ReceiverJid = participant.UserJid
				});
					
				participant.Status = CallRoomParticipantStatus.Invited;
			}
		}

		private string GetCallRoomKey (CallRoom room)
		{
			// Must build the same string as the two-argument overload so that lookups and removals
			// match.
			return room.RoomUid + "_" + room.CallUid;
		}

		private string GetCallRoomKey (string roomUid, string callUid)
		{
			return roomUid + "_" + callUid;
		}

		private void ClearTimerCallback (object obj)
		{
			// Any room created before this cutoff is evicted, whatever its activity; for example,
			// with the 12-hour limit, a room created 13 hours ago goes.
			var redDate = DateTime.UtcNow.AddSeconds(- _clearThresoldSeconds);
			var roomsForDelete = _callRooms.Values.Where (a => a.CreateTime < redDate).ToList();

			if (!roomsForDelete.FastAny())
				return;

			foreach (var r in roomsForDelete) {
				CallRoom callRoom;
				// Only the dictionary entry is removed; no repository or history call is made
				// here.
				_callRooms.TryRemove (GetCallRoomKey (r), out callRoom);
			}
		}
	}
}
