/*
 * Holds summary figures for one directory id: a nullable latest document date, plus total and new
 * document counts.
 */
using System;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDirectoryDetailsDataModel
    {
        public long Id { get; set; }

        public DateTime? MaxDocumentDate { get; set; }

        public int DocumentCount { get; set; }

        public int NewDocumentCount { get; set; }
    }
}
