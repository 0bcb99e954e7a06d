/*
 * Rebuilds the contact search index by paging through all users, fetching the contacts linked to
 * each page and publishing one indexing message per page to the bus. The actual indexing happens
 * in whichever consumer handles IndexingContactMessage. If asked, the index is first dropped and
 * recreated.
 */
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Searcher;
using System.Threading;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    public sealed class ReindexContactMessageHandler : IMessageHandler<ReindexContactMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly IContactsIndexingService _searchContactsService;
        private readonly IContactRepository _contactRepository;
        private readonly IBusManager _busManager;

        public ReindexContactMessageHandler(IUserRepository userRepository,
            IContactsIndexingService searchContactsService,
            IContactRepository contactRepository,
            ISingleRmqBus bus

        )
        {
            _userRepository = userRepository;
            _searchContactsService = searchContactsService;
            _contactRepository = contactRepository;
            _busManager = bus;
        }
        public void Handle(ReindexContactMessage message)
        {
            // After DropAndCreate the handler waits a fixed 5 seconds before any indexing messages
            // are published.
            if (message.DropOld)
            {
                _searchContactsService.DropAndCreate();
                Thread.Sleep(5000);
            }

            // Offset paging with a page size of 100: with 250 users the reads use offsets 0, 100,
            // 200 and 300, and the read at 300 is empty and ends the loop.
            var offset = 0;
            var count = 100;
            var conditions = new UserListConditions { Count = count, Offset = offset };
            var users = _userRepository.Get(conditions);
            while (users.FastAny())
            {
                // Users without a ContactId are skipped, so a page can produce fewer than 100
                // contact ids.
                var ids = users.Where(u => u.ContactId != null).Select(x => x.ContactId.Value).ToList();
                var contacts = _contactRepository.Get(ids);   
                _busManager.Publish<IndexingContactMessage>(new IndexingContactMessage { Contacts = contacts });

                offset = offset + count;
                conditions = new UserListConditions { Count = count, Offset = offset };
                users = _userRepository.Get(conditions);
            }

        }

    }
}
