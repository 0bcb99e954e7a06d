/*
 * Queues documents for search indexing by scanning a numeric id range read from the settings keys
 * "from" and "to", which default to 1 and 10000. Execute collects ids into one list. Send loads
 * short records for that batch, publishes one indexing message per document with Size above 2, and
 * clears the list so the loop can refill it. A final Send flushes whatever remains after the loop.
 */
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Files;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class ReindexDocumentCommand : ICommand
    {
        private readonly ISettings _settings;
        private readonly IBusManager _busManager;
        private readonly IDocumentRepository _documentRepository;
        private readonly ILogger _logger;

        private int _from;
        private int _to;
        private int _last;

        public ReindexDocumentCommand ( ISettings settings , IBusManager busManager , IDocumentRepository documentRepository , ILoggerFactory loggerFactory )
        {
            _settings = settings;
            _busManager = busManager;
            _documentRepository = documentRepository;
            _from = _settings . GetAttIntValue ( "from" , 1 );
            _to = _settings . GetAttIntValue ( "to" , 10000 );

            _logger = loggerFactory . CreateLogger < ReindexDocumentCommand > ( );
        }

        public void Dispose ( )
        {
        }

        public void Execute ( )
        {
            var list = new List < long > ( 100 );
            // The upper bound is exclusive, so the defaults cover ids 1 through 9999.
            for ( int i = _from ; i < _to ; i++ )
            {
                if ( _last < i )
                {
                    list . Add ( i );
                }

                // The check runs after each add, so a batch goes out when the list reaches 101
                // ids. Send then clears the list and the count starts again.
                if ( list . Count > 100 )
                {
                    _logger . LogInformation ( $"Send {list.Count}" );
                    Send ( list );
                }
            }

            Send ( list );
        }

        /// <summary>
        /// An empty list returns before the repository is queried. This makes the final flush a
        /// no-op when the last loop batch has just emptied the list.
        /// </summary>
        private void Send ( List < long > list )
        {
            if ( !list . FastAny ( ) )
            {
                return;
            }

            var docs = _documentRepository . GetShort ( list );
            foreach ( var doc in docs )
            {
                // Documents with Size of 2 or less are loaded but not published.
                if ( doc . Size > 2 )
                {
                    _busManager . Publish ( new IndexingDocumentMessage
                                            {
                                                DocumentId = doc . Id
                                            } );
                }
            }

            // Execute passes its own list instance, so clearing it here empties the batch that the
            // loop keeps filling.
            list . Clear ( );
        }
    }
}
