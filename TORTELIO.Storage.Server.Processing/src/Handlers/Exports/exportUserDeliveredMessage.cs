/*
 * Carries the exported users that the user export handler sends to its endpoint.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Export;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    public sealed class ExportUserDeliveredMessage
    {
        public List<ExportUser> Items { get; set; }
    }
}
