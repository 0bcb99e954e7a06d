/*
 * Bundles a document with its file and customer ids, one user id, lists of user and role ids, and
 * an access modifier and access type, as one conversion message.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Messages.Documents
{
    public sealed class DocumentConversionMessage
    {
        public DocumentInfo Document { get; set; }

        public long FileId { get; set; }

        public int CustomerId { get; set; }

        public List<long> UserIds { get; set; }

        public long UserId { get; set; }

        public List<long> RoleIds { get; set; }

        public FileAccessModifier AccessModifier { get; set; }

        public AccessType AccessType { get; set; }
    }
}
