/*
 * Forwards an invite-email message to the queue as a SendEmailMessage, so the regular email
 * sending path delivers it.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public class SendInviteEmailMessageHandler : IMessageHandler<SendInviteEmailMessage>
    {
        private readonly IRabbitMqService _mqService;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public SendInviteEmailMessageHandler(IRabbitMqService mqService)
		{
            _mqService = mqService;
		}

        public void Handle(SendInviteEmailMessage message)
        {
            // This call compiles only because SendInviteEmailMessage converts to SendEmailMessage,
            // and it is published under that type.
            _mqService.Publish<SendEmailMessage>(message);
        }
    }
}
