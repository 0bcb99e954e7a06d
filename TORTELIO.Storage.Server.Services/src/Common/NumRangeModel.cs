/*
 * Numeric interval with required long start and end bounds.
 */
namespace TORTELIO.Storage.Server.Services.Common
{
    public class NumRangeModel
    {
        public long From { get; set; }
        public long To { get; set; }
    }
}
