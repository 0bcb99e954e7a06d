/*
 * Holds an id with a count, a read count and a nullable latest document date.
 */
namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    using System;

    public sealed class DocumentDirectoryDetails
    {
        public long Id { get; set; }

        public int Count { get; set; }

        public int ReadCount { get; set; }

        public DateTime? MaxDocumentDate { get; set; }
    }
}
