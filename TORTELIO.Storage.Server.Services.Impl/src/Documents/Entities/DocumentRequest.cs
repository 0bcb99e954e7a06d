/*
 * Describes a paged query for documents by ids, a text pattern matched against a chosen search
 * field, and an optional directory, with the acting user.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentRequest: PagingRequestBase
    {
        public List<long> Ids { get; set; }

        public User User { get; set; }

        public string Like { get; set; }

        public long? DirectoryId { get; set; }

        /// <summary>
        /// A plain flag that stays false unless the caller sets it.
        /// </summary>
        public bool NeedCheckRights { get; set; }

        public SearchField Field { get; set; }

        public bool IsProcessingAction { get; set; }
    }
}
