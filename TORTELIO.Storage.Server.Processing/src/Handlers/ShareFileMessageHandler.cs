/*
 * Handles a share-file message by passing its share request to the document service, which does
 * the sharing. The constructor also keeps a logger, the bus, an email builder and the user
 * repository.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public class ShareFileMessageHandler : IMessageHandler<ShareFileMessage>
    {
        private readonly ILogger _logger;
        private readonly IBusManager _busManager;
        private readonly IDocumentService _documentService;
        private readonly IEmailBuilder _emailBuilder;
        private readonly IUserRepository _userRepository;

        public ShareFileMessageHandler(
            ILoggerFactory logger, ISettings settings,
            IBusManager busManager,
            IDocumentService documentService,
            IEmailBuilder emailBuilder,
			IUserRepository userRepository)
        {            
            _logger = logger.CreateLogger("default");
            _busManager = busManager;
            _documentService = documentService;
            _emailBuilder = emailBuilder;
            _userRepository = userRepository;

        }

        /// <summary>
        /// Only message.Request is used. The whole share operation runs inside ShareEntity.
        /// </summary>
        public void Handle(ShareFileMessage message)
        {
            _documentService.ShareEntity(message.Request);
        }
    }
}
