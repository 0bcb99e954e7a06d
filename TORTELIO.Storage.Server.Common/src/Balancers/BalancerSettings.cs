/*
 * Holds per-method call limits read from an XML setting in the message settings service, keyed by
 * method name. The dictionary is filled in the constructor and refilled by Refresh, and lookups
 * and Refresh lock on the dictionary itself. Methods without an entry get a copy of the default
 * limit of 2 calls per 1 second.
 */
using System.Collections.Generic;
using System.Xml;

namespace TORTELIO.Storage.Server.Common.Balancers
{
    public sealed class BalancerSettings : IBalancerSettings
    {
        private readonly IMessageSettingsService _messageSettingsService;

        private readonly Dictionary<string, BalancerConfiguration> _settings;

        /// <summary>
        /// Настройки по умолчанию.
        /// </summary>
        private readonly BalancerConfiguration _defaConfiguration = new BalancerConfiguration
        {
            Freq = 2,
            Seconds = 1
        };

        public BalancerSettings(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;

            _settings = new Dictionary<string, BalancerConfiguration>();
            // Runs without the lock, and a malformed setting makes the constructor throw.
            ReadSettings();
        }

        /// <summary>
        /// A missing name gets a fresh default copy that callers may change freely. A found name
        /// returns the stored instance itself, so changing it alters the limit for every later
        /// caller. A null name throws from the dictionary lookup.
        /// </summary>
        public BalancerConfiguration GetMethodBalancerConf(string name)
        {
            // настройки по умолчанию
            var m = new BalancerConfiguration
            {
                Freq = _defaConfiguration.Freq,
                Seconds = _defaConfiguration.Seconds
            };

            if (_settings == null)
            {
                return m;
            }

            lock (_settings)
            {
                if (_settings.TryGetValue(name, out var balancerConfiguration))
                {
                    m = balancerConfiguration;
                }
            }

            return m;
        }

        /// <summary>
        /// Constant that BalancerProvider adds as minutes to the current time for cache expiration.
        /// </summary>
        public int GetLiveInterval() => 720000;

        /// <summary>
        /// The dictionary is cleared before it is read again. Callers racing with this wait until
        /// the read finishes.
        /// </summary>
        public void Refresh()
        {
            lock (_settings)
            {
                // If ReadSettings throws here, entries added before the failure stay and other
                // methods fall back to defaults until the next successful Refresh.
                _settings.Clear();
                ReadSettings();
            }
        }

        private void ReadSettings()
        {
            // A null result leaves the dictionary empty, so every method uses the default.
            var xml = _messageSettingsService.Get("BalancerSettings");
            if (xml == null)
            {
                return;
            }

            var doc = new XmlDocument();
            doc.LoadXml(xml);

            // Expected shape: itms root with itm children such as Name="X" Freq="5" Seconds="10",
            // which allows X at most 5 calls within the last 10 seconds.
            var list = doc.SelectNodes("itms/itm");
            foreach (XmlNode n in list)
            {
                // A missing attribute throws NullReferenceException, a non-integer Freq or Seconds
                // throws FormatException, and a repeated Name throws ArgumentException because Add
                // rejects duplicates.
                _settings.Add(n.Attributes["Name"].Value, new BalancerConfiguration
                {
                    Freq = int.Parse(n.Attributes["Freq"].Value),
                    Seconds = int.Parse(n.Attributes["Seconds"].Value)
                });
            }
        }
    }
}
