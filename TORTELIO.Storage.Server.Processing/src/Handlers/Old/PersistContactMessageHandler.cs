/*
 * Saves the contacts carried by the message and then indexes the same collection for search, so
 * indexing is reached only after the save returns without throwing. Both calls receive the
 * collection exactly as the message holds it, and nothing else is done with the message.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class PersistContactMessageHandler : IMessageHandler<PersistContactMessage>
    {
        private readonly IContactsIndexingService _contactsIndexingService;
        private readonly IContactRepository _contactRepository;

        public PersistContactMessageHandler(IContactsIndexingService contactsIndexingService, IContactRepository contactRepository)
        {
            _contactsIndexingService = contactsIndexingService;
            _contactRepository = contactRepository;
        }

        public void Handle(PersistContactMessage message)
        {
            _contactRepository.Save(message.Contacts);
            _contactsIndexingService.Index(message.Contacts);
        }
    }
}
