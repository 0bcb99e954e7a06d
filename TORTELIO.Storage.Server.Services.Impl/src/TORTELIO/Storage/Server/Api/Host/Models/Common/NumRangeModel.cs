/*
 * Holds a numeric range as two long bounds, From and To.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.Common
{
    public class NumRangeModel
    {
        public long From { get; set; }

        public long To { get; set; }
    }
}
