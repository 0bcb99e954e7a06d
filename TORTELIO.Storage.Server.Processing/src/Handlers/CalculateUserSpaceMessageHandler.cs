/*
 * Accepts CalculateUserSpaceMessage but does nothing with it: Handle has an empty body, so
 * receiving the message has no effect, and the class carries an Obsolete attribute.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    [System.Obsolete("Old")]
    class CalculateUserSpaceMessageHandler : IMessageHandler<CalculateUserSpaceMessage>
    {
        readonly IUserQuotasRepository _userQuotasRepository;
        public CalculateUserSpaceMessageHandler(IUserQuotasRepository userQuotasRepository)
        {
            _userQuotasRepository = userQuotasRepository;
        }

        public void Handle(CalculateUserSpaceMessage message)
        {
        }
    }
}
