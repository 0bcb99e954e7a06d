/*
 * Updates call membership rows from a queue message whose state chooses one of three paths. For a
 * current call, the listed jids are resolved to users and saved as members of the room. For an
 * ended call, the listed jids in one group are closed, and for end-all, explicit group and jid
 * pairs are closed. Closing sets an end time per room and also closes any member who would be the
 * only one left open in an affected room. States the switch does not match are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public class SaveCallMembersMessageHandler : IMessageHandler<SaveCallMembersMessage>
    {
        private readonly IChatMemberRepository _memberRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatRoomRepository _chatRepository;

        public SaveCallMembersMessageHandler(IChatMemberRepository memberRepository, IUserRepository userRepository,
            IChatRoomRepository chatRepository)
        {
            _memberRepository = memberRepository;
            _userRepository = userRepository;
            _chatRepository = chatRepository;
        }

        public void Handle(SaveCallMembersMessage message)
        {
            if (message == null)
                return;
            switch (message.CallRequestState)
            {
                case CallRequestStates.Current:
                    // The room is loaded before the jid checks and passed to MapChatMember to
                    // shape each member row.
                    var room = _chatRepository.Get(message.GroupUid);
                    if (!message.UserJids.FastAny())
                        return;

                    var users = _userRepository.GetByJids(message.UserJids).ToList();
                    if (!users.FastAny())
                        return;

                    var members = users.Select(x => x.MapChatMember(room)).ToList();
                    _memberRepository.SaveWithUpdate(members.ToList());
                    break;
                case CallRequestStates.End:
                    // Needs both jids and a group; each jid is paired with the message's single
                    // group uid.
                    if (!message.UserJids.FastAny() || string.IsNullOrEmpty(message.GroupUid))
                        return;
                    EndCalls(message.UserJids.Select(x => new EndCallEntity
                        {
                            GroupUid = message.GroupUid,
                            JidTo = x
                        })
                        .ToList());
                    break;
                case CallRequestStates.EndAll:
                    // The pairs come from message.Calls, so one message can close calls in several
                    // groups.
                    if (!message.Calls.FastAny())
                        return;
                    EndCalls(message.Calls.Select(x => new EndCallEntity()
                    {
                        GroupUid = x.GroupUid,
                        JidTo = x.JidTo
                    }).ToList());
                    break;
            }
        }

        /// <summary>
        /// Example: a room has open members A, B and C. Closing A leaves two open, so nothing is
        /// added; closing A and B leaves only C, which is added, so all three are closed.
        /// </summary>
        private void EndCalls(List<EndCallEntity> calls)
        {
            if (calls == null) return;

            //Нам необходимо завершить все звонки с пользователем у которого он не закончился сам или не закончен хотя бы его последний номер.
            var members = _memberRepository.Get(calls.Select(x => x.GroupUid), null).Data;
            if (members != null)
            {
                // Per room, counts only members still open and not already listed; a room with
                // exactly one such member adds it.
                var autoEndedCalls = members
                    .Where(x => !x.UntilDate.HasValue
                                && !calls.Any(m => m.GroupUid == x.GroupUid && m.JidTo == x.Jid)).GroupBy(x => x.GroupUid)
                    .Where(x => x.Count() == 1)
                    .SelectMany(x => x.Select(y => new EndCallEntity
                    {
                        GroupUid = y.GroupUid,
                        JidTo = y.Jid
                    }))
                    .ToList();

                if (autoEndedCalls.FastAny())
                    calls.AddRange(autoEndedCalls);
            }

            // One SetUntilDate call per room, each stamped with its own UtcNow.
            foreach (var call in calls.GroupBy(x => x.GroupUid))
            {
                _memberRepository.SetUntilDate(call.Key, call.Select(x => x.JidTo), DateTime.UtcNow);
            }
        }

        private class EndCallEntity
        {
            public string JidTo { get; set; }

            public string GroupUid { get; set; }
        }
    }
}
