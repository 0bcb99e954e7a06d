/*
 * Supplies search manager and index format settings. The constructor sets defaults, and then, if
 * searchServiceManager.json is in the application base directory, Load overrides each value that
 * the file names. Keys absent from the file keep their defaults. Any exception while reading or
 * parsing is swallowed, so values parsed before a bad one stay applied and those after it keep
 * their defaults. For example, a non-numeric PercentMemoryUsage keeps IndexFolder from the file
 * but leaves UseLocalTermRepository at false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Bralanor.Search.Api.Host.Settings;

public sealed class SearchServiceManagerSettings 
    : ISearchServiceManagerSettings
    , IIndexFormatSettings
{
    #region Properties

    public IndexFormat IndexFormat { get; private set; }
    public bool OpenLegacyBackups { get; private set; }
    public bool BuildTermSnapshot { get; private set; }
    public TimeSpan CloseIndexInterval { get; private set; }
    public bool NeverCloseIndex { get; private set; }
    public TimeSpan ClearMemoryInterval { get; private set; }
    public long AvailablePhysicalMemory { get; private set; }
    public long IndexLiveInterval { get; private set; }
    public string IndexFolder { get; private set; }
    public IReadOnlyList<string> SegmentPositionFields { get; private set; } = Array.Empty<string>();
    public bool UseLocalTermRepository { get; private set; }
    public int PercentMemoryUsage { get; private set; }
    public int ShardCount { get; private set; }

    #endregion

    public SearchServiceManagerSettings()
    {
        this.ShardCount = 
            0;
        // ClearMemoryInterval defaults to 5 minutes and CloseIndexInterval to 1 hour 30 minutes,
        // since the TimeSpan arguments are days, hours, minutes and seconds.
        this.ClearMemoryInterval = 
            new TimeSpan(0, 0, 5, 0);
        this.CloseIndexInterval = 
            new TimeSpan(0, 1, 30, 0);
        this.IndexLiveInterval = 
            20;
        this.AvailablePhysicalMemory = 
            32 * 1024;
        this.PercentMemoryUsage = 
            80;
        this.IndexFolder = 
            AppDomain.CurrentDomain.BaseDirectory;

        // only false by default
        this.UseLocalTermRepository = 
            false;

        string directory =
            AppDomain.CurrentDomain.BaseDirectory;
        string settingsFile = Path.Combine(
            directory, "searchServiceManager.json");

        // Without the file, every property keeps the defaults set above.
        if (File.Exists(settingsFile))
        {
            try
            {
                var builder = new ConfigurationBuilder()
                    .SetBasePath(directory)
                    .AddJsonFile("searchServiceManager.json", true, false);
                var config = builder.Build();

                Load(config);
            }
            catch
            {
                // ignored
            }
        }
    }

    private void Load(IConfigurationRoot root)
    {
        var section = root.GetSection("ClearMemoryInterval");
        if (section.Value != null)
        {
            // TimeSpan.Parse takes text such as "00:05:00" for five minutes; a value it rejects
            // throws and ends Load.
            this.ClearMemoryInterval = TimeSpan.Parse(section.Value);
        }

        section = root.GetSection("CloseIndexInterval");
        if (section.Value != null)
        {
            this.CloseIndexInterval = TimeSpan.Parse(section.Value);
        }

        section = root.GetSection("IndexLiveInterval");
        if (section.Value != null)
        {
            this.IndexLiveInterval = long.Parse(section.Value);
        }
            
        section = root.GetSection("IndexFolder");
        if (section.Value != null)
        {
            this.IndexFolder = section.Value;
        }
        section = root.GetSection("PercentMemoryUsage");
        if (section.Value != null)
        {
            this.PercentMemoryUsage = int.Parse(section.Value);
        }

        // From here on, keys are looked up by property name, so renaming a property changes the
        // JSON key it expects.
        section = root.GetSection(nameof(this.UseLocalTermRepository));
        if (section.Value != null)
        {
            this.UseLocalTermRepository = bool.Parse(section.Value);
        }

        section = root.GetSection(nameof(this.NeverCloseIndex));
        if (section.Value != null)
        {
            this.NeverCloseIndex = bool.Parse(section.Value);
        }

        section = root.GetSection(nameof(this.AvailablePhysicalMemory));
        if (section.Value != null)
        {
            this.AvailablePhysicalMemory = long.Parse(section.Value!);
        }

        section = root.GetSection(nameof(this.ShardCount));
        if (section.Value != null)
        {
            this.ShardCount = int.Parse(section.Value!);
        }

        section = root.GetSection(nameof(this.IndexFormat));
        // The parse ignores case; IsDefined rejects numeric text such as "99" that parses but
        // names no member, and an absent or unreadable value leaves IndexFormat unchanged instead
        // of throwing.
        if (Enum.TryParse(section.Value, true, out IndexFormat indexFormat)
            && Enum.IsDefined(indexFormat))
        {
            this.IndexFormat = indexFormat;
        }

        section = root.GetSection(nameof(this.SegmentPositionFields));
        // Accepts either one comma-separated string, where "a, b,,c" gives a, b and c, or a JSON
        // array whose blank items are dropped; an empty result keeps the empty default.
        var segmentFields = section.Value != null
            ? section.Value.Split(
                ',',
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            : section.GetChildren()
                .Select(static x => x.Value)
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
        if (segmentFields.Length != 0)
        {
            this.SegmentPositionFields = segmentFields;
        }

        section = root.GetSection(nameof(this.OpenLegacyBackups));
        // Unlike the bool.Parse keys above, TryParse lets a bad value here be skipped without
        // ending the rest of Load.
        if (bool.TryParse(section.Value, out bool openLegacyBackups))
        {
            this.OpenLegacyBackups = openLegacyBackups;
        }

        section = root.GetSection(nameof(this.BuildTermSnapshot));
        if (bool.TryParse(section.Value, out bool buildTermSnapshot))
        {
            this.BuildTermSnapshot = buildTermSnapshot;
        }
    }
}
