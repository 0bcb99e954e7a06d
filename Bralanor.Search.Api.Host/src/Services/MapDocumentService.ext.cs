/*
 * Serializes search results into indented JSON strings with Newtonsoft's JsonTextWriter. MapIds
 * writes only external ids and counts. MapSearch writes result counters plus one object per hit,
 * built from AddCommon (ID, TIMESTAMP, PUBLISHED, Score), WriteTerms and the document's own
 * fields, with request.Fields choosing which ones appear. When there are no documents MapSearch
 * falls back to EmptyResult, which keeps the same top-level shape with an empty hits array.
 */
namespace Bralanor.Search.Api.Host.Services;

using System.Text;
using Core.Documents;
using Core.Common.Extensions;
using Core.Indexes.Entities;
using Core.Indexes.Requests;
using Core.Searcher.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

public static class MapDocumentService
{
    /// <summary>
    /// Produces {"ids":[...], "TotalHits":n, "ScoreDocs":n, "IsReady":b}, where both counters equal
    /// the number of documents in this result rather than any index-wide total.
    /// </summary>
    public static string MapIds(this SearchResult result)
    {
        int hitsCount = 0;
        var json = new StringBuilder();
        using (StringWriter sw = new(json))
        using (var writer = new JsonTextWriter(sw))
        {
            writer.Formatting = Formatting.Indented;
            writer.WriteStartObject();
            writer.WritePropertyName("ids");
            writer.WriteStartArray();
            bool isReady = false;
            isReady = result.IsReady;
            foreach (IndexDocument doc in result.Documents)
            {
                writer.WriteToken(JsonToken.String, doc.ExternalId);
            }

            // For a result holding 3 documents, TotalHits and ScoreDocs are both written as 3.
            hitsCount = result.Documents.Count;

            writer.WriteEndArray();
            writer.WritePropertyName("TotalHits");
            JToken v = new JValue(hitsCount);
            writer.WriteToken(JsonToken.Integer, v);
            writer.WritePropertyName("ScoreDocs");
            v = new JValue(hitsCount);
            writer.WriteToken(JsonToken.Integer, v);
            writer.WritePropertyName("IsReady");
            v = new JValue(isReady);
            writer.WriteToken(JsonToken.Boolean, v);
            writer.WriteEndObject();
        }

        return json.ToString();
    }

    /// <summary>
    /// The property order TotalHits, ScoreDocs, IsReady, ReadyIndexes, hits matches EmptyResult, so
    /// clients see one shape whether or not there are hits.
    /// </summary>
    public static string MapSearch(this SearchResult searchResult)
    {
        SearchQueryRequest request = searchResult.Request;

        if (searchResult.Documents.FastAny())
        {
            StringBuilder json = new();

            var isCommon = false;
            if (request?.Fields != null && request.Fields.All(IsCommonField))
            {
                isCommon = true;
            }

            // if non then return common fields
            if (request != null)
            {
                if (request.IsShort != null)
                {
                    if (!(request?.Fields?.Count > 0))
                    {
                        isCommon = (bool)request.IsShort;
                    }
                }
            }

            using (StringWriter sw = new(json))
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartObject();
                writer.WritePropertyName("TotalHits");
                JToken v = new JValue(searchResult.TotalHits);
                writer.WriteToken(JsonToken.Integer, v);
                writer.WritePropertyName("ScoreDocs");
                v = new JValue(searchResult.ScoreDocs);
                writer.WriteToken(JsonToken.Integer, v);
                writer.WritePropertyName("IsReady");
                v = new JValue(searchResult.IsReady);
                writer.WriteToken(JsonToken.Boolean, v);
                writer.WritePropertyName("ReadyIndexes");
                v = new JValue(searchResult.ReadyIndexes);
                writer.WriteToken(JsonToken.Integer, v);

                writer.WritePropertyName("hits");
                writer.WriteStartArray();
                foreach (IndexDocument doc in searchResult.Documents)
                {
                    var fields = doc.Fields;

                    writer.WriteStartObject();

                    // Each hit starts with the common properties, then Terms, then stored fields;
                    // with Fields = ["ID","title"] a hit gets ID, Terms and title, while TIMESTAMP
                    // and PUBLISHED are left out.
                    AddCommon(writer, doc, request, searchResult);
                    WriteTerms(writer, doc, searchResult);

                    // A null field collection still yields a hit with its common properties and
                    // Terms.
                    if (fields != null)
                    {
                        foreach (IndexField f in fields)
                        {
                            if (request?.Fields != null)
                            {
                                // Filtering only applies when the request names at least one
                                // field; a null or empty list writes every stored field. Names are
                                // compared with ==, so they must match exactly.
                                if (request.Fields.FastAny() && !request.Fields.Any(x => x == f.Name))
                                {
                                    continue;
                                }
                            }

                            writer.WritePropertyName(f.Name);
                            v = new JValue(f.Value);
                            writer.WriteToken(JsonToken.String, v);
                        }
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            return json.ToString();
        }

        // Reached when FastAny reports no documents; the counters are then forced to zero
        // regardless of the values on searchResult.
        return EmptyResult(searchResult).ToString();
    }

    /// <summary>
    /// IsReady and ReadyIndexes are still copied from the result, so a client can tell an empty
    /// answer from indexes that are not ready yet.
    /// </summary>
    private static StringBuilder EmptyResult(SearchResult searchResult)
    {
        StringBuilder json = new();
        using (StringWriter sw = new(json))
        using (var writer = new JsonTextWriter(sw))
        {
            writer.Formatting = Formatting.Indented;
            writer.WriteStartObject();
            writer.WritePropertyName("TotalHits");
            JToken v = new JValue(0L);
            writer.WriteToken(JsonToken.Integer, v);
            writer.WritePropertyName("ScoreDocs");
            v = new JValue(0L);
            writer.WriteToken(JsonToken.Integer, v);
            writer.WritePropertyName("IsReady");
            v = new JValue(searchResult.IsReady);
            writer.WriteToken(JsonToken.Boolean, v);
            writer.WritePropertyName("ReadyIndexes");
            v = new JValue(searchResult.ReadyIndexes);
            writer.WriteToken(JsonToken.Integer, v);

            writer.WritePropertyName("hits");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return json;
    }

    /// <summary>
    /// Terms are looked up by the document's ExternalId. The "Terms" array is always written, and
    /// it stays empty when Terms is null, the id is null, the id has no entry, or the entry is
    /// null.
    /// </summary>
    private static void WriteTerms(JsonTextWriter writer, IndexDocument doc, SearchResult result)
    {
        writer.WritePropertyName("Terms");
        writer.WriteStartArray();

        if (result.Terms != null)
            if (doc.ExternalId != null)
                if (result.Terms.TryGetValue(doc.ExternalId, out var terms))
                {
                    if (terms != null)
                    {
                        foreach (var v in terms)
                        {
                            // Null terms are skipped, so the array can hold fewer items than the
                            // stored list.
                            if (v != null)
                                writer.WriteValue(v.Value);
                        }
                    }
                }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Each of ID, TIMESTAMP and PUBLISHED is written when the request names no fields or lists
    /// that exact name. Times go out as DateTime.Ticks integers, not formatted strings.
    /// </summary>
    private static void AddCommon(JsonTextWriter writer, IndexDocument doc, SearchQueryRequest request, SearchResult searchResult)
    {
        {
            bool isFields = request != null && request.Fields.FastAny();

            var field = "ID";

            var v = doc.ExternalId;

            if (!isFields || request.Fields.Contains(field))
            {
                writer.WritePropertyName(field);
                JToken vJ = new JValue(v);
                writer.WriteToken(JsonToken.String, vJ);
            }
        }

        {
            bool isFields = request != null && request.Fields.FastAny();

            var field = "TIMESTAMP";

            if (!isFields || request.Fields.Contains(field))
            {
                writer.WritePropertyName(field);
                JToken v = new JValue(doc.Timestamp.Ticks);
                writer.WriteToken(JsonToken.Integer, v);
            }
        }

        {
            bool isFields = request != null && request.Fields.FastAny();

            var field = "PUBLISHED";

            if (!isFields || request.Fields.Contains(field))
            {
                writer.WritePropertyName(field);
                JToken v = new JValue(doc.Published.Ticks);
                writer.WriteToken(JsonToken.Integer, v);
            }
        }

        // Score is not affected by request.Fields; it appears only when the result carries scores
        // and this document has a non-null score.
        var scores = searchResult.Score;
        if (scores != null)
        {
            var score = doc.Score;
            const string name = "Score";
            {
                if (score != null)
                {
                    writer.WritePropertyName(name);
                    JToken v = new JValue(score);
                    writer.WriteToken(JsonToken.Float, v);
                }
            }
        }
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant, so "id" or "Published" count as
    /// common; null or empty returns false.
    /// </summary>
    public static bool IsCommonField(string field)
    {
        if (string.IsNullOrEmpty(field))
        {
            return false;
        }

        switch (field.ToUpperInvariant())
        {
            case "ID": return true;
            case "TIMESTAMP": return true;
            case "PUBLISHED": return true;
        }
        return false;
    }
}
