/*
 * Rebuilds the contact search index by first dropping and recreating it. It then walks the users
 * in pages of 100 and loads the contacts linked to each page's users. Each page's contacts go onto
 * the bus as one indexing message. The command does no indexing itself and only feeds the index
 * through published messages.
 */
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class ReindexContactCommand : ICommand
    {
        private readonly IUserRepository _userRepository;
        private readonly IContactsIndexingService _searchContactsService;
        private readonly IContactRepository _contactRepository;
        private readonly IBusManager _busManager;

        public ReindexContactCommand ( IUserRepository userRepository , IContactsIndexingService searchContactsService , IContactRepository contactRepository , ISingleRmqBus bus )
        {
            _userRepository = userRepository;
            _searchContactsService = searchContactsService;
            _contactRepository = contactRepository;
            _busManager = bus;
        }

        public void Execute ( )
        {
            _searchContactsService . DropAndCreate ( );

            // Blocks the calling thread for two seconds between recreating the index and reading
            // the first page of users.
            Task . Delay ( 2000 ) . Wait ( );

            var offset = 0;
            var cnt = 100;

            var conditions = new UserListConditions
                             {
                                 Count = cnt,
                                 Offset = offset
                             };

            var list = _userRepository . Get ( conditions );

            // Paging stops at the first empty page, so offsets run 0, 100, 200 and so on. For
            // example, 250 users give three published messages and a fourth query that returns
            // nothing.
            while ( list . FastAny ( ) )
            {
                // Users without a linked contact are skipped. A page where no user has one still
                // queries contacts and publishes a message with whatever comes back.
                var contactIds = list . Where ( u => u . ContactId . HasValue ) . Select ( x => x . ContactId . Value ) . ToList ( );

                var messages = _contactRepository . Get ( contactIds );

                _busManager . Publish ( new IndexingContactMessage
                                        {
                                            Contacts = messages
                                        } );

                // The offset advances by the page size whether or not any contact ids were found,
                // so the next query starts right after this page.
                offset += cnt;

                conditions = new UserListConditions
                             {
                                 Count = cnt,
                                 Offset = offset
                             };

                list = _userRepository . Get ( conditions );
            }
        }

        public void Dispose ( )
        {
        }
    }
}
