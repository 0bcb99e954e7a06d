/*
 * Parses one filter line, 'externalId,reportId', into a DocumentFilter; DocumentFilterRequest
 * names an index together with the ids to match.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Repositories.Entities.Filters
{
    public sealed class DocumentFilter
    {
        public string ExternalId { get; set; }
        public int ReportId { get; set; }

        public static DocumentFilter Deserialize(string value)
        {
            // Empty parts are dropped and parts after the second are ignored; a line with fewer
            // than two parts throws.
            var split = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var firstValue = split[0];
            return new DocumentFilter { ExternalId = firstValue, ReportId = int.Parse(split[1]) };
            
        }
    }

    public sealed class DocumentFilterRequest
    {
        public List<int> ReportIds { get; set; }
        public string IndexName { get; set; }
        public List<string> ExternalIds { get; set; }
    }
}
