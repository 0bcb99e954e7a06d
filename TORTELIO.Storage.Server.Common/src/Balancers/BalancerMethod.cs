/*
 * Keeps a list of call timestamps for one method together with the last value sent, and counts how
 * many timestamps fall within a trailing window. Add and GetCount share one lock. The list is
 * trimmed to its newest 100 entries whenever it grows past the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Common.Balancers
{
    public sealed class BalancerMethod
    {
        private readonly int _resizeThreshold;

        public object Value { get; private set; }

        private readonly object _sync = new object();

        /// <summary>
        /// resizeThreshold defaults to 300, so the 301st stored timestamp triggers a trim back to
        /// 100.
        /// </summary>
        public BalancerMethod(string name, int resizeThreshold = 300)
        {
            _resizeThreshold = resizeThreshold;

            Name = name;
            Calls = new List<DateTime>();
        }

        public string Name { get; private set; }

        public DateTime LastCall { get; private set; }

        public List<DateTime> Calls { get; private set; }

        public void Add(DateTime date, object value)
        {
            lock (_sync)
            {
                LastCall = date;
                Value = value;
                Calls.Add(date);

                if (Calls.Count > _resizeThreshold)
                {
                    Resize();
                }
            }
        }

        public int GetCount(int seconds)
        {
            // The cutoff is computed from UtcNow, so dates given to Add must be UTC for the window
            // to line up; CallBalancer passes DateTime.UtcNow.
            var lmt = DateTime.UtcNow.AddSeconds(-seconds);

            lock (_sync)
            {
                return Calls.Count(x => x >= lmt);
            }
        }

        private void Resize()
        {
            // Оставляем только последние 100 записей
            var data = Calls.Skip(Calls.Count - 100).Take(100).ToList();
            Calls = data;
        }
    }
}
