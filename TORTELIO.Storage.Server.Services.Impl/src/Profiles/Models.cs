/*
 * Filter and catalog models: a filter condition pairs a filter type with id values, a date range
 * or a numeric range.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Profiles
{
    public class FilterCondition
    {
        public FilterType Type { get; set; }

        public long[] NumValues { get; set; }

        public DateRangeModel DateRange { get; set; }

        public NumRangeModel NumRange { get; set; }
    }

    public class CatalogValue
    {
        public string Name { get; set; }

        public long Id { get; set; }

        public int Count { get; set; }
    }
}
