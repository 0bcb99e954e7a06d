/*
 * Forwards an AddChatMemberMessage to the chat push manager so that the listed jids are pushed a
 * group-added notice. Any exception from the push is logged and swallowed, so the handler itself
 * does not fail on push errors.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class AddChatMemberMessageHandler: IMessageHandler<AddChatMemberMessage>
    {
        readonly ILocalLogger _logger;

        readonly IChatPushManager _chatManager;

        public AddChatMemberMessageHandler(ILocalLogger logger, IChatPushManager chatManager)
        {
            _logger = logger;
            _chatManager = chatManager;
        }

        #region ServerMessageHandler implementation

        public void Handle(AddChatMemberMessage message)
        {
            // No push is attempted when the member jid list has no entries.
            if (!message.MemberJds.FastAny())
            {
                return;
            }

            try
            {
                _chatManager.PushGroupAdded(message.GroupUid, message.MemberJds);
            }
            catch (Exception ex)
            {
                // Both the exception message and the exception itself are logged.
                _logger.Error(ex.Message, ex);
            }
        }
        #endregion
    }
}
