/*
 * Stored file attachment with a numeric Id, a string ExternalId, a file name, a type string, a
 * size and a creation time. IAttachmentRepository saves and fetches these in lists.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class Attachment
    {
        public long Id { get; set; }

        public string FileName { get; set; }

        public string ExternalId { get; set; }

        public string Type { get; set; }

        public long FileSize { get; set; }

        public DateTime Created { get; set; }
    }
}
