/*
 * Supplies per-method limits, cache lifetime in minutes, and a settings reload.
 */
namespace TORTELIO.Storage.Server.Common.Balancers
{
    public interface IBalancerSettings
    {
        BalancerConfiguration GetMethodBalancerConf(string name);

        int GetLiveInterval();

        void Refresh();
    }
}
