/*
 * Limit pair: at most Freq recorded calls within the last Seconds seconds.
 */
namespace TORTELIO.Storage.Server.Common.Balancers
{
    public sealed class BalancerConfiguration
    {
        public int Seconds { get; set; }

        public int Freq { get; set; }
    }
}
