/*
 * Settings for the search service manager, filled in two stages. The constructor first sets
 * built-in defaults. Then, if searchServiceManager.json exists in the application base directory,
 * Load overrides each property whose key appears at the root of that file. Any exception while
 * reading or parsing the file is swallowed. A malformed value therefore leaves the defaults in
 * place, along with any values loaded before the failure. Setters are private, so the values are
 * fixed once construction ends.
 */
using System;
using System.IO;
using Bralanor.Search.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Bralanor.Search.Api.Host.Settings
{
    public sealed class SearchServiceManagerSettings : ISearchServiceManagerSettings
    {
        public TimeSpan CloseIndexInterval { get; private set; }
        public bool NeverCloseIndex { get; private set; }
        public TimeSpan ClearMemoryInterval { get; private set; }
        public long AvailablePhysicalMemory { get; private set; }
        public long IndexLiveInterval { get; private set; }
        public string IndexFolder { get; private set; }
        public bool UseLocalTermRepository { get; private set; }
        public int PercentMemoryUsage { get; private set; }
        public int ShardCount { get; private set; }

        public SearchServiceManagerSettings()
        {
            ShardCount = 0;
            ClearMemoryInterval = new TimeSpan(0, 5, 0);
            // TimeSpan(days, hours, minutes, seconds), so the default is 1 hour 30 minutes.
            CloseIndexInterval = new TimeSpan(0, 1, 30, 0);
            IndexLiveInterval = 20;
            AvailablePhysicalMemory = 32768;
            PercentMemoryUsage = 80;
            // The index folder defaults to the application base directory.
            IndexFolder = AppDomain.CurrentDomain.BaseDirectory;
            UseLocalTermRepository = false;
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string settingsFile = Path.Combine(folder, "searchServiceManager.json");
            if (File.Exists(settingsFile))
            {
                // Load reads keys in a fixed order and stops at the first parse failure. For
                // example, an invalid IndexLiveInterval keeps ClearMemoryInterval and
                // CloseIndexInterval from the file, but IndexFolder and every later key stay at
                // their defaults.
                try
                {
                    IConfigurationBuilder configurationBuilder = new ConfigurationBuilder()
                    .SetBasePath(folder)
                    .AddJsonFile("searchServiceManager.json", optional: true, reloadOnChange: false);
                    IConfigurationRoot root = configurationBuilder.Build();
                    Load(root);
                }
                catch { }
            }
        }

        private void Load(IConfigurationRoot root)
        {
            IConfigurationSection sett = root.GetSection("ClearMemoryInterval");
            // Value is null when the key is absent or holds a nested object, so such keys keep
            // their defaults.
            if (sett.Value != null)
            {
                // TimeSpan.Parse takes forms such as "00:05:00", or "1.02:00:00" for 1 day 2
                // hours; other text throws and ends loading.
                ClearMemoryInterval = TimeSpan.Parse(sett.Value);
            }

            sett = root.GetSection("CloseIndexInterval");
            if (sett.Value != null)
            {
                CloseIndexInterval = TimeSpan.Parse(sett.Value);
            }

            sett = root.GetSection("IndexLiveInterval");
            if (sett.Value != null)
            {
                IndexLiveInterval = long.Parse(sett.Value);
            }

            sett = root.GetSection("IndexFolder");
            if (sett.Value != null)
            {
                IndexFolder = sett.Value;
            }

            sett = root.GetSection("PercentMemoryUsage");
            if (sett.Value != null)
            {
                PercentMemoryUsage = int.Parse(sett.Value);
            }

            sett = root.GetSection("UseLocalTermRepository");
            if (sett.Value != null)
            {
                // bool.Parse accepts "true" or "false" in any letter case; anything else throws.
                UseLocalTermRepository = bool.Parse(sett.Value);
            }

            // The constructor sets no default for this property, so it stays false unless the file
            // sets it.
            sett = root.GetSection("NeverCloseIndex");
            if (sett.Value != null)
            {
                NeverCloseIndex = bool.Parse(sett.Value);
            }

            sett = root.GetSection("AvailablePhysicalMemory");
            if (sett.Value != null)
            {
                AvailablePhysicalMemory = long.Parse(sett.Value);
            }

            sett = root.GetSection("ShardCount");
            if (sett.Value != null)
            {
                // Overrides the constructor's default of 0.
                ShardCount = int.Parse(sett.Value);
            }
        }
    }
}
