/*
 * Links a set of document ids to an event whose id may be null.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.Events
{
    public class AddEventMaterialRequestData
    {
        public long? EventId { get; set; }
        public long[] DocumentIds { get; set; }
    }
}
