/*
 * Rebuilds the email search index by reading stored email messages in batches of 500 and
 * publishing each batch as an indexing message on the bus. If asked, the index is dropped and
 * recreated first.
 */
using System.Threading;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class ReindexEmailMessageHandler : IMessageHandler<ReindexEmailMessage>
    {
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly ISearchEmailService _searchEmailService;
        private readonly IBusManager _busManager;

        public ReindexEmailMessageHandler(
            IEmailMessageRepository emailMessageRepository,
            ISearchEmailService searchEmailService,
            ISingleRmqBus bus)
        {
            _emailMessageRepository = emailMessageRepository;
            _searchEmailService = searchEmailService;
            _busManager = bus;
        }

        public void Handle(ReindexEmailMessage message)
        {
            if (message.DropOld)
            {
                _searchEmailService.DropAndCreate();
                Thread.Sleep(5000);
            }

            // Paging advances by Id and not by offset: each call passes the largest Id seen so
            // far, starting from 0.
            long lastId = 0;
            var messages = _emailMessageRepository.GetAll(lastId, 500);
            while (messages.FastAny())
            {
                // Max is safe here because FastAny has just confirmed the batch is non-empty. A
                // batch whose largest Id is 1500 makes the next read GetAll(1500, 500).
                lastId = messages.Max(x => x.Id);
                _busManager.Publish<IndexingEmailMessage>(new IndexingEmailMessage { Items = messages });

                messages = _emailMessageRepository.GetAll(lastId, 500);
            }
           
        }
    }
}
