/*
 * Publishes one empty ExportDataFromCsMessage on the bus each time it runs, leaving the export to
 * the code that handles that message.
 */
using System;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Messages;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public class ExportDataFromCsCommand: ICommand, IDisposable
    {
        private readonly ISettings _settings;
        private readonly IBusManager _busManager;

        /// <summary>
        /// The single RabbitMQ bus is kept through its IBusManager interface.
        /// </summary>
        public ExportDataFromCsCommand(ISingleRmqBus bus)
        {
            _busManager = bus;

        }
        public void Execute()
        {
            _busManager.Publish( new ExportDataFromCsMessage());
        }

        public void Dispose()
        {
           
        }
    }
}
