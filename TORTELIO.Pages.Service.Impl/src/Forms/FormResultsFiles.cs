/*
 * Fills in file details on submitted form answers by walking each row's JSON tree twice. The first
 * pass rewrites every string url property to a canonical form and gathers the file ids parsed from
 * those urls. After one batched repository lookup, the second pass writes name, type and sizeBytes
 * onto each object whose url id was found. Rows are changed in place, and both passes read ids
 * from the already normalized urls so that they match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Service.Forms.Models;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Impl.Forms;

/// <summary>
/// Enriches normalized form answers with file metadata.
/// </summary>
internal sealed class FormResultsFiles
{
    private readonly IFileMetadataRepository _files;

    /// <summary>
    /// Prepended to relative file paths, so both "/v1/files/abc" and "v1/files/abc" become
    /// "/app/v1/files/abc".
    /// </summary>
    private const string Prefix = "/app";

    private const string FilesPath = "/v1/files/";

    private const string FilesPathNoSlash = "v1/files/";

    public FormResultsFiles(IFileMetadataRepository files)
    {
        _files = files;
    }

    public async Task EnrichAsync(IReadOnlyList<FormSubmissionRowDto> rows, CancellationToken cancellationToken)
    {
        // Pass 1: collect ids after urls are normalized.
        var ids = new List<string>();
        foreach (var row in rows)
        {
            // Rows whose Data is not a JSON object are left untouched in both passes.
            if (row.Data is not JObject data) continue;
            Normalize(data);
            Collect(data, ids);
        }
        // This check comes after the loop, so urls are normalized even when no ids are found and
        // nothing is enriched.
        if (rows.Count == 0 || ids.Count == 0) return;

        // Ids are de-duplicated with ordinal comparison before the single batched lookup.
        var entities = await _files.GetByIdsAsync(ids.Distinct(System.StringComparer.Ordinal).ToList(), cancellationToken).ConfigureAwait(false);
        // Grouping keeps the first entity per id, so repeated ids from the repository do not make
        // ToDictionary throw; entities without an id are dropped.
        var byId = entities.Where(f => f.Id is not null).GroupBy(f => f.Id!).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        if (byId.Count == 0) return;

        // Pass 2: fill metadata for known ids.
        foreach (var row in rows)
        {
            if (row.Data is JObject data) Enrich(data, byId);
        }
    }

    private static void Normalize(JToken node)
    {
        if (node is JObject obj)
        {
            // The snapshot lets a property value be replaced during iteration. This key match
            // ignores case, while Collect and Enrich read only the exact key url.
            foreach (var prop in obj.Properties().ToList())
            {
                if (string.Equals(prop.Name, "url", System.StringComparison.OrdinalIgnoreCase) && prop.Value.Type == JTokenType.String)
                {
                    prop.Value = NormalizeUrl(prop.Value.Value<string>())!;
                    continue;
                }
                Normalize(prop.Value);
            }
        }
        else if (node is JArray array)
        {
            foreach (var item in array.ToList()) Normalize(item);
        }
    }

    private static void Collect(JToken node, List<string> ids)
    {
        if (node is JObject obj)
        {
            if (obj["url"] is { Type: JTokenType.String } u)
            {
                var id = ExtractFileId(obj["url"].Value<string>());
                if (id is not null) ids.Add(id);
            }
            foreach (var prop in obj.Properties()) Collect(prop.Value, ids);
        }
        else if (node is JArray array)
        {
            foreach (var item in array) Collect(item, ids);
        }
    }

    private static void Enrich(JToken node, IReadOnlyDictionary<string, FileMetadataEntity> byId)
    {
        if (node is JObject obj)
        {
            if (obj["url"] is { Type: JTokenType.String })
            {
                var id = ExtractFileId(obj["url"].Value<string>());
                // Ids missing from the lookup leave the object unchanged; found ones overwrite any
                // existing name, type and sizeBytes.
                if (id is not null && byId.TryGetValue(id, out var meta))
                {
                    obj["name"] = meta.FileName;
                    obj["type"] = meta.ContentType;
                    obj["sizeBytes"] = meta.SizeBytes;
                }
            }
            // Children are still visited after a match, so file objects nested inside another file
            // object are enriched too.
            foreach (var prop in obj.Properties().ToList()) Enrich(prop.Value, byId);
        }
        else if (node is JArray array)
        {
            foreach (var item in array.ToList()) Enrich(item, byId);
        }
    }

    private static string? NormalizeUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        var s = raw.Trim();
        // Absolute http and https urls are only trimmed, never rewritten.
        if (s.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)) return s;
        if (s.StartsWith(Prefix + FilesPath, System.StringComparison.Ordinal)) return s;
        if (s.StartsWith(FilesPath, System.StringComparison.Ordinal)) return Prefix + s;
        if (s.StartsWith(FilesPathNoSlash, System.StringComparison.Ordinal)) return Prefix + "/" + s;
        return s;
    }

    private static string? ExtractFileId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // For "/app/v1/files/abc?x=1" the marker is found at 4, so the id starts at 14 and ends
        // before '?' at 17, giving "abc". For "v1/files/abc", start is 0 and the id begins after
        // the 9-character marker without the slash.
        var start = s.IndexOf(FilesPath, System.StringComparison.Ordinal);
        if (start < 0)
        {
            if (!s.StartsWith(FilesPathNoSlash, System.StringComparison.Ordinal)) return null;
            start = 0;
        }
        var idStart = start == 0 ? FilesPathNoSlash.Length : start + FilesPath.Length;
        if (idStart >= s.Length) return null;
        var end = s.IndexOfAny(new[] { '/', '?', '#' }, idStart);
        var id = s[idStart..(end < 0 ? s.Length : end)].Trim();
        // The segments upload and download are not treated as ids.
        return id.Length == 0 || id == "upload" || id == "download" ? null : id;
    }
}
