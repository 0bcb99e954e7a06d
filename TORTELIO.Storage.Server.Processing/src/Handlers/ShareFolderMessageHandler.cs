/*
 * Handles a share-folder message by passing its share request to the document service. It uses the
 * same ShareEntity call as the file handler, so files and folders follow one sharing path.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public class ShareFolderMessageHandler : IMessageHandler<ShareFolderMessage>
    {
        private readonly ILogger _logger;
        private readonly IBusManager _busManager;
        private readonly IDocumentService _documentService;

        public ShareFolderMessageHandler(ILoggerFactory logger, ISettings settings, IBusManager busManager, IDocumentService documentService)
        {            
            _logger = logger.CreateLogger("default");
            _busManager = busManager;
            _documentService = documentService;
        }

        /// <summary>
        /// Only message.Request is passed on. Any other message fields are not read here.
        /// </summary>
        public void Handle(ShareFolderMessage message)
        {         
            _documentService.ShareEntity(message.Request);
        }
    }
}
