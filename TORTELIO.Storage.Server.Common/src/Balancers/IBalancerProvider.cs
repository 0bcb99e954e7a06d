/*
 * Per-key, per-method call limiting: two checks that record a call, plus reads of the recorded
 * state and configuration.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace TORTELIO.Storage.Server.Common.Balancers
{
    public interface IBalancerProvider
    {
        bool CanCallMethod(string method, string key);

        bool CanSendValue(string method, string key, object value);

        bool Any(string method, string key);

        DateTime? Last(string method, string key);

        BalancerConfiguration GetConfig(string method);

        object GetValue(string method, string key);
    }
}
