/*
 * Holds a list of document ids; the class is sealed, so it cannot be subclassed.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.Documents
{
    public sealed class DocumentRequestModel
    {
        public List<long> Ids { get; set; }
    }
}
