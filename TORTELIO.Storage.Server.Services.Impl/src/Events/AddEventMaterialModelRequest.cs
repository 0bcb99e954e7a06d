/*
 * Bundles the acting user with an event id and a document id into one request object.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    public sealed class AddEventMaterialModelRequest
    {
        public User User { get; set; }

        public long EventId { get; set; }

        public long DocumentId { get; set; }
    }
}
