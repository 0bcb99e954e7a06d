/*
 * Lookup query naming which external ids to check against which report ids, plus an index name.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Repositories.Entities.Filters
{
    public sealed class DocumentFilterRequest
    {
        public List<int> ReportIds { get; set; }
        public string IndexName { get; set; }
        public List<string> ExternalIds { get; set; }
    }
}
