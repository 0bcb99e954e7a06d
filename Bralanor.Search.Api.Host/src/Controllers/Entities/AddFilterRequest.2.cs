/*
 * Carries a report id, an index name and a list of external ids together as one request.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host.Controllers.Entities
{
    internal sealed class AddFilterRequest
    {
        public int ReportId { get; set; }
        public string IndexName { get; set; }
        public List<string> ExternalIds { get; set; }
    }
}
