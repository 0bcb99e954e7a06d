/*
 * Carries new values for an existing directory identified by Id: name, description, order, colour,
 * optional icon, role and user ids, and a notification flag.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class UpdateDocumentDirectoryRequest
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Order has no initializer here, so it reads 0 when the caller leaves it unset.
        /// </summary>
        public int Order { get; set; }

        public string Color { get; set; }

        public long? IconId { get; set; }

        public List<long> RoleIds { get; set; }

        public List<long> UserIds { get; set; }

        public bool SendNotification { get; set; }
    }
}
