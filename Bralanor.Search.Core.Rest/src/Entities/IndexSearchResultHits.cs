/*
 * One search hit. Declared properties bind to their JSON names, and every other property is
 * collected in Fields through JsonExtensionData.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bralanor.Search.Core.Rest.Entities;

public sealed class IndexSearchResultHits
{
    public string Id { get; set; }
    public long Timestamp { get; set; }
    public long Published { get; set; }
    public string[] Terms { get; set; }

    public double? Score { get; set; }

    /// <summary>
    /// Json.NET matches the declared properties ignoring case, so a key such as id never appears
    /// here.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Fields { get; set; }

    public string GetField(string name)
    {
        if (Fields == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Tries the exact key first, then scans ignoring case, so title finds Title. Returns the
        // token text, or null when the key is missing.
        if (Fields.TryGetValue(name, out var token))
        {
            return token?.ToString();
        }

        foreach (var kv in Fields)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Value?.ToString();
            }
        }

        return null;
    }
}
