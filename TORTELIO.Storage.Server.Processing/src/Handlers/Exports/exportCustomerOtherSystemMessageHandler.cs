/*
 * Turns a batch of customers into ExportCustomer records and sends them as one
 * ExportCustomerDeliveredMessage to a configured endpoint. Each record copies the customer's basic
 * fields. It gains a Cs2019 tenant id only when the exported-document repository has a matching
 * entry. After sending, the handler logs one line per customer.
 */
using System.Linq;
using Bralanor.Msa.Common.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Export;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    public sealed class ExportCustomerOtherSystemMessageHandler : IMessageHandler<ExportCustomerOtherSystemMessage>
    {
        private readonly ISettings _settings;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;
        /// <summary>
        /// Comes from the "publicationEndpoint" setting, or "Converted.Customer.OtherSystem" when
        /// that setting is not given.
        /// </summary>
        private readonly string _publicationEndpoint;
        private readonly ILogger _logger;

        public ExportCustomerOtherSystemMessageHandler(ISingleRmqBus singleRmqBus, ILoggerFactory loggerFactory,
            IExportedDocumentRepository exportedDocumentRepository, ISettings settings)
        {
            _singleRmqBus = singleRmqBus;
            _exportedDocumentRepository = exportedDocumentRepository;
            _logger = loggerFactory.CreateLogger<ExportCustomerOtherSystemMessageHandler>();
            _settings = settings;
            _publicationEndpoint = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "publicationEndpoint", "Converted.Customer.OtherSystem");
        }

        public void Handle(ExportCustomerOtherSystemMessage message)
        {
            // A null message yields null items through the null-conditional operator.
            var items = message?.Customers;

            // When there are no customers, nothing is sent and nothing is logged.
            if (items.FastAny() == false)
            {
                return;
            }

            _singleRmqBus.Send(_publicationEndpoint, new ExportCustomerDeliveredMessage()
            {
                Items = items
                    .Select(customer =>
                    {
                        var exportCustomer = new ExportCustomer()
                        {
                            Id = customer.Id,
                            Company = customer.Company,
                            ParentId = customer.ParentId,
                            Status = customer.Status,
                            Title = customer.Title
                        };

                        // This is one repository lookup per customer, made while the Select is
                        // materialised by ToList.
                        var cs2019 = _exportedDocumentRepository.GetSingleUsers(customer.Id);
                        // With no matching entry, Cs2019 stays unset on that customer's record.
                        if (cs2019 != null)
                        {
                            exportCustomer.Cs2019 = new ExportCustomerCs2019()
                            {
                                TenantId = cs2019.TenantId
                            };
                        }

                        return exportCustomer;
                    })
                    .ToList()
            }, false);
            // The log is written only after Send returns, as one entry with a line per customer
            // joined by newlines.
            _logger.LogInformation(string.Join("\n", items.Select(customer =>
           $"Export Customer {customer.Id} {customer.Company} to commands")));
        }
    }
}
