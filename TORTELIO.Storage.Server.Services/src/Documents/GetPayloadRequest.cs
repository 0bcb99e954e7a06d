/*
 * Groups a nullable id, directory and document entities, a link item with its link data model, a
 * requesting user, an owner and an editor type, with no behaviour.
 */
namespace TORTELIO.Storage.Server.Services.Documents
{
    public sealed class GetPayloadRequest
    {
        public long? Id { get; set; }

        public Dal.Files.Entities.DocumentDirectory Directory { get; set; }

        public Dal.Files.Entities.DocumentInfo Document { get; set; }

        public Contracts.Entities.LinkItem Link { get; set; }

        public Contracts.Models.User User { get; set; }

        public Contracts.Models.User Owner { get; set; }

        public Contracts.Entities.LinkDataModel DataModel { get; set; }

        public EditorType EditorType { get; set; }
    }
}
