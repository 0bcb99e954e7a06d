/*
 * Applies a relation state change for an owner. The owner is loaded by id, and the message is
 * dropped without logging if no such user exists. The numeric state is cast to
 * ChatUserRelationState, a cast that C# does not range-check. The owner, the related contact id
 * and the state are then passed to the relation manager in an UpdateRelationStateRequest.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class UpdateRelationStateMessageHandler : IMessageHandler<UpdateRelationStateMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly IUserRelationManager _userRelationManager;

        public UpdateRelationStateMessageHandler(IUserRepository userRepository, IUserRelationManager userRelationManager)
        {
            _userRepository = userRepository;
            _userRelationManager = userRelationManager;
        }

        public void Handle(UpdateRelationStateMessage message)
        {
            var user = _userRepository.Get(message.OwnerId);
            if (user == null)
                return;

            _userRelationManager.UpdateRelationState(new UpdateRelationStateRequest
            {
                Owner = user,
                RelationContactId = message.RelationContactId,
                State = (ChatUserRelationState)message.State
            });
        }
    }
}
