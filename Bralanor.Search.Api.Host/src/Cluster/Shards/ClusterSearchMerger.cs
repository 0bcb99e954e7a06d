/*
 * Combines per-shard JSON answers into one JSON page. It sums TotalHits and ScoreDocs and flattens
 * every shard's hits, tagging each hit with its shard and its position in that shard's array. It
 * then orders the hits by a numeric key chosen from OrderField, or by shard then position, and
 * skips Offset and takes Count. Write emits the totals, shard counts, errors and the selected
 * hits. The hits reference the callers' JsonDocuments, so those documents must stay alive until
 * Merge returns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>
/// Объединяет ответы shard-ов в единый результат.
/// </summary>
public static class ClusterSearchMerger
{
    /// <summary>
    /// Объединяет ответы shard-ов и сохраняет согласованный порядок.
    /// </summary>
    public static string Merge(
        IReadOnlyList<(int Shard, JsonDocument Answer)> answers,
        SearchDocumentRequest page,
        int shardCount,
        IReadOnlyList<string> errors)
    {
        List<ShardHit> hits = new List<ShardHit>();
        long totalHits = 0;
        long scoreDocs = 0;
        // Starts true only if every shard answered, and each answer must then report IsReady true.
        // A missing flag counts as not ready.
        bool isReady = answers.Count == shardCount;

        foreach ((int shard, JsonDocument document) in answers)
        {
            JsonElement root = document.RootElement;
            // A missing or non-integer total counts as 0.
            totalHits += GetLong(root, "TotalHits");
            scoreDocs += GetLong(root, "ScoreDocs");
            isReady = isReady
                && root.TryGetProperty("IsReady", out JsonElement ready)
                && ready.ValueKind == JsonValueKind.True;

            // The lookup is case-sensitive, so the lowercase "hits" name must match the shard
            // output exactly.
            if (root.TryGetProperty("hits", out JsonElement array)
                && array.ValueKind == JsonValueKind.Array)
            {
                int position = 0;
                foreach (JsonElement hit in array.EnumerateArray())
                {
                    // Position preserves each shard's own order and later breaks ties.
                    hits.Add(new ShardHit(hit, shard, position++));
                }
            }
        }

        // The same default page size as the coordinator, used when Count is not positive.
        int count = page.Count > 0
            ? page.Count
            : 100;

        IEnumerable<ShardHit> ordered = Order(hits, page)
            .Skip(Math.Max(0, page.Offset))
            .Take(count);

        return Write(
            ordered,
            new MergeTotals(
                totalHits,
                scoreDocs,
                isReady,
                answers.Count,
                shardCount),
            errors);
    }

    private static IEnumerable<ShardHit> Order(
        List<ShardHit> hits,
        SearchDocumentRequest page)
    {
        // A null or unrecognised OrderField leaves the hits in concatenation order, shard by
        // shard.
        string key = GetKeyProperty(page.OrderField);

        if (key is null)
        {
            return hits
                .OrderBy(x => x.Shard)
                .ThenBy(x => x.Position);
        }

        // Any Order value other than its default sorts descending.
        bool descending = page.Order.HasValue
            && page.Order.Value != default;

        // Hits that lack the key get null. Nullable comparison puts them first in ascending order
        // and last in descending order.
        IEnumerable<(ShardHit Hit, decimal? Key)> keyed = hits
            .Select(x => (Hit: x, Key: GetNumber(x.Element, key)));

        IOrderedEnumerable<(ShardHit Hit, decimal? Key)> result = descending
            ? keyed
                .OrderByDescending(x => x.Key)
            : keyed
                .OrderBy(x => x.Key);

        // Ties fall back to shard then position, which makes the output deterministic for equal
        // keys.
        return result
            .ThenBy(x => x.Hit.Shard)
            .ThenBy(x => x.Hit.Position)
            .Select(x => x.Hit);
    }

    /// <summary>
    /// Maps RELEVANCE to the Score property and maps PUBLISHED and TIMESTAMP to properties of the
    /// same name, ignoring case.
    /// </summary>
    private static string GetKeyProperty(
        string orderField)
    {
        if (string.Equals(
            orderField,
            "RELEVANCE",
            StringComparison.OrdinalIgnoreCase))
        {
            return "Score";
        }

        if (string.Equals(
            orderField,
            "PUBLISHED",
            StringComparison.OrdinalIgnoreCase))
        {
            return "PUBLISHED";
        }

        if (string.Equals(
            orderField,
            "TIMESTAMP",
            StringComparison.OrdinalIgnoreCase))
        {
            return "TIMESTAMP";
        }

        return null;
    }

    /// <summary>
    /// ReadyIndexes and Shards.Successful both equal the number of answers, and Failed is
    /// ShardCount minus that number.
    /// </summary>
    private static string Write(
        IEnumerable<ShardHit> hits,
        MergeTotals totals,
        IReadOnlyList<string> errors)
    {
        using MemoryStream stream = new MemoryStream();

        using (Utf8JsonWriter writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions
            {
                Indented = true
            }))
        {
            writer.WriteStartObject();
            writer.WriteNumber(
                "TotalHits",
                totals.TotalHits);
            writer.WriteNumber(
                "ScoreDocs",
                totals.ScoreDocs);
            writer.WriteBoolean(
                "IsReady",
                totals.IsReady);
            writer.WriteNumber(
                "ReadyIndexes",
                totals.Answered);
            writer.WriteStartObject("Shards");
            writer.WriteNumber(
                "Total",
                totals.ShardCount);
            writer.WriteNumber(
                "Successful",
                totals.Answered);
            writer.WriteNumber(
                "Failed",
                totals.ShardCount - totals.Answered);
            writer.WriteEndObject();
            writer.WriteStartArray("Errors");
            foreach (string error in errors)
            {
                writer.WriteStringValue(error);
            }
            writer.WriteEndArray();
            writer.WriteStartArray("hits");
            foreach (ShardHit hit in hits)
            {
                hit.Element.WriteTo(writer);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The stream is read only after the using block has disposed the writer, which flushes any
        // buffered bytes.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static long GetLong(
        JsonElement root,
        string name)
    {
        return root.TryGetProperty(
                name,
                out JsonElement value)
            && value.TryGetInt64(out long result)
            ? result
            : 0;
    }

    /// <summary>
    /// Integers are read exactly through Int64, and other numbers go through double. Values outside
    /// decimal's range are clamped, so 1e30 becomes decimal.MaxValue.
    /// </summary>
    private static decimal? GetNumber(JsonElement hit, string name)
    {
        if (!hit.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        if (value.TryGetInt64(out long integer))
        {
            return integer;
        }

        if (!value.TryGetDouble(out double real)
            || double.IsNaN(real))
        {
            return null;
        }

        return Math.Abs(real) < (double)decimal.MaxValue
            ? (decimal)real
            : real > 0
                ? decimal.MaxValue
                : decimal.MinValue;
    }

    /// <summary>
    /// Element points into a shard's JsonDocument and is valid only while that document is
    /// undisposed.
    /// </summary>
    private sealed class ShardHit
    {
        public ShardHit(
            JsonElement element,
            int shard,
            int position)
        {
            Element = element;
            Shard = shard;
            Position = position;
        }

        public JsonElement Element { get; }

        public int Shard { get; }

        public int Position { get; }
    }

    private sealed class MergeTotals
    {
        public MergeTotals(
            long totalHits,
            long scoreDocs,
            bool isReady,
            int answered,
            int shardCount)
        {
            TotalHits = totalHits;
            ScoreDocs = scoreDocs;
            IsReady = isReady;
            Answered = answered;
            ShardCount = shardCount;
        }

        public long TotalHits { get; }

        public long ScoreDocs { get; }

        public bool IsReady { get; }

        public int Answered { get; }

        public int ShardCount { get; }
    }
}
