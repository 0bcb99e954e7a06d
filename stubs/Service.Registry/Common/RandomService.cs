// Stand-in for Service.Registry: runs a call on one node of a service picked at random.
using System;
using System.Collections.Generic;

namespace Service.Registry.Common
{
    public static class RandomService
    {
        public static TResult RunFunc<T, TResult>(this List<T> items, Func<T, TResult> func)
        {
            if (items == null || items.Count == 0)
            {
                throw new InvalidOperationException("No node of the service is registered.");
            }

            return func(items[Random.Shared.Next(items.Count)]);
        }
    }
}
