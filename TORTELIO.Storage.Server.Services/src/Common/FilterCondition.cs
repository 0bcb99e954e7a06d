/*
 * One filter: its kind plus optional numeric values, a date range or a numeric range.
 */
namespace TORTELIO.Storage.Server.Services.Common
{
    public class FilterCondition
    {
        public FilterType Type { get; set; }

        public long[] NumValues { get; set; }

        public DateRangeModel DateRange { get; set; }

        public NumRangeModel NumRange { get; set; }
    }
}
