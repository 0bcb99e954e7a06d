/*
 * One external id paired with one report id, parsed from a comma-separated text line.
 */
namespace Bralanor.Search.Core.Repositories.Entities.Filters
{
    using System;

    public sealed class DocumentFilter
    {
        public string ExternalId { get; set; }
        public int ReportId { get; set; }

        /// <summary>
        /// Expects "externalId,reportId". The split drops empty entries, so "a,,7" still parses as
        /// a and 7, while a missing or non-numeric report id throws.
        /// </summary>
        public static DocumentFilter Deserialize(string value)
        {
            var arr = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var externalId = arr[0];
            return new DocumentFilter()
            {
                ExternalId = externalId,
                ReportId = int.Parse(arr[1])
            };
        }
    }
}
