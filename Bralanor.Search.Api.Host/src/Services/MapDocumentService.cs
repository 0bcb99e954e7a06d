/*
 * Turns a SearchResult into indented JSON text by streaming tokens through Newtonsoft's
 * JsonTextWriter into a StringBuilder, without building a JObject tree. MapIds writes only the
 * external ids and flags. MapSearch writes counts, flags and a hits array, filling each hit by
 * calling AddCommon, then WriteTerms, then its own stored-field loop. When there are no documents,
 * MapSearch hands off to EmptyResult instead. The request attached to the result decides which
 * names appear: with no requested fields everything is written, and otherwise names are filtered
 * by exact match. Each public call builds its own buffer and writer, so no state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bralanor.Search.Api.Host.Services
{
    /// <summary>
    /// Builds indented JSON replies from search results.
    /// </summary>
    public static class MapDocumentService
    {
        /// <summary>
        /// TotalHits and ScoreDocs here both equal the number of returned documents. For example,
        /// three documents give {"ids":[...three
        /// ids...],"TotalHits":3,"ScoreDocs":3,"IsReady":...}.
        /// </summary>
        public static string MapIds(this SearchResult result)
        {
            int total = 0;
            StringBuilder sb = new StringBuilder();
            // The StringWriter appends straight into sb. The buffer is read only after both using
            // blocks have disposed the writers, so the finished JSON is complete in sb.
            using (var textWriter = new StringWriter(sb))
            using (var writer = new JsonTextWriter(textWriter))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;

                writer.WriteStartObject();

                writer.WritePropertyName("ids");
                writer.WriteStartArray();
                bool isReady = false;

                isReady = result.IsReady;
                IList<IndexDocument> documents = result.Documents;
                // Documents must be non-null, since Count is read directly.
                total = result.Documents.Count;
                // Ids go out in the order the Documents list holds them, and only ExternalId is
                // written per document.
                foreach (IndexDocument doc in documents)
                {
                    writer.WriteToken(JsonToken.String, doc.ExternalId);
                }
                writer.WriteEndArray();

                writer.WritePropertyName("TotalHits");
                var value = new JValue(total);
                // Passing the JValue with JsonToken.Integer writes the wrapped number, so 3
                // returned documents gives "TotalHits": 3.
                writer.WriteToken(JsonToken.Integer, value);

                writer.WritePropertyName("ScoreDocs");
                value = new JValue(total);
                writer.WriteToken(JsonToken.Integer, value);

                writer.WritePropertyName("IsReady");
                value = new JValue(isReady);
                writer.WriteToken(JsonToken.Boolean, value);

                writer.WriteEndObject();
            }

            return sb.ToString();
        }


        /// <summary>
        /// With no documents, the reply falls through to EmptyResult. Otherwise each hit holds
        /// common fields, then Terms, then stored fields.
        /// </summary>
        public static string MapSearch(this SearchResult searchResult)
        {
            SearchQueryRequest request = searchResult.Request;
            // The full reply is built only when FastAny reports at least one document.
            if (searchResult.Documents.FastAny())
            {
                StringBuilder sb = new StringBuilder();
                bool small = false;
                if (request?.Fields is not null)
                {
                    if (request.Fields.All(x => IsCommonField(x)))
                    {
                        small = true;
                    }
                }

                if (request is not null)
                {
                    if (request.IsShort.HasValue)
                    {
                        if (!(request.Fields?.Count > 0))
                        {
                            small = request.IsShort.Value;
                        }
                    }
                }

                using (var textWriter = new StringWriter(sb))
                using (var writer = new JsonTextWriter(textWriter))
                {
                    writer.Formatting = Newtonsoft.Json.Formatting.Indented;

                    // Properties are written in the same order as in EmptyResult, so both shapes
                    // list TotalHits, ScoreDocs, IsReady, ReadyIndexes and hits in that sequence.
                    writer.WriteStartObject();
                    writer.WritePropertyName("TotalHits");

                    // These counts come from the result itself, unlike MapIds, which counts
                    // returned documents.
                    var value = new JValue(searchResult.TotalHits);
                    writer.WriteToken(JsonToken.Integer, value);

                    writer.WritePropertyName("ScoreDocs");
                    value = new JValue(searchResult.ScoreDocs);
                    writer.WriteToken(JsonToken.Integer, value);

                    writer.WritePropertyName("IsReady");
                    value = new JValue(searchResult.IsReady);
                    writer.WriteToken(JsonToken.Boolean, value);

                    // ReadyIndexes is written here and in EmptyResult, but not by MapIds.
                    writer.WritePropertyName("ReadyIndexes");
                    value = new JValue(searchResult.ReadyIndexes);
                    writer.WriteToken(JsonToken.Integer, value);

                    writer.WritePropertyName("hits");
                    writer.WriteStartArray();

                    foreach (var doc in searchResult.Documents)
                    {
                        var fields = doc.Fields;
                        writer.WriteStartObject();
                        // AddCommon and WriteTerms must run between WriteStartObject and
                        // WriteEndObject, because they add properties to the hit object that is
                        // currently open.
                        AddCommon(writer, doc, request, searchResult);

                        WriteTerms(writer, doc, searchResult);

                        if (fields is not null)
                        {
                            foreach (IndexField field in fields)
                            {
                                // A stored field is written when the request or its Fields is
                                // null, when no fields were requested, or when a requested name
                                // equals field.Name exactly. The comparison is case-sensitive:
                                // Fields ["title"] writes a field named "title" but not one named
                                // "Title".
                                if (request?.Fields is null || !request.Fields.FastAny() || request.Fields.Any(x => x == field.Name))
                                {
                                    writer.WritePropertyName(field.Name);
                                    // Every stored field value is written as a JSON string,
                                    // whatever its type.
                                    var jValue = new JValue(field.Value);
                                    writer.WriteToken(JsonToken.String, jValue);
                                }
                            }
                        }

                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                // This path is reached only with documents, and the buffer is read after the
                // writers are disposed.
                return sb.ToString();
            }

            // The empty reply keeps the same property names with zero counts and an empty hits
            // array. Clients can therefore parse both shapes alike.
            return EmptyResult(searchResult).ToString();
        }

        /// <summary>
        /// Returns the builder rather than a string, and MapSearch calls ToString on it. TotalHits
        /// and ScoreDocs are written as 0 here whatever the result holds, while IsReady and
        /// ReadyIndexes still come from searchResult.
        /// </summary>
        private static StringBuilder EmptyResult(SearchResult searchResult)
        {
            StringBuilder sb = new StringBuilder();

            using (var textWriter = new StringWriter(sb))
            using (var writer = new JsonTextWriter(textWriter))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;

                writer.WriteStartObject();
                writer.WritePropertyName("TotalHits");

                var value = new JValue(0);
                writer.WriteToken(JsonToken.Integer, value);

                writer.WritePropertyName("ScoreDocs");
                value = new JValue(0);
                writer.WriteToken(JsonToken.Integer, value);

                writer.WritePropertyName("IsReady");
                value = new JValue(searchResult.IsReady);
                writer.WriteToken(JsonToken.Boolean, value);

                writer.WritePropertyName("ReadyIndexes");
                value = new JValue(searchResult.ReadyIndexes);
                writer.WriteToken(JsonToken.Integer, value);

                writer.WritePropertyName("hits");
                writer.WriteStartArray();

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            return sb;
        }

        /// <summary>
        /// Terms is always written. It is an empty array when the result has no entry for the
        /// document's ExternalId.
        /// </summary>
        private static void WriteTerms(JsonTextWriter writer, IndexDocument doc, SearchResult result)
        {
            writer.WritePropertyName("Terms");
            writer.WriteStartArray();

            // Terms is looked up by the document's ExternalId, so terms are matched to a hit by id
            // only.
            if (result.Terms is not null && result.Terms.ContainsKey(doc.ExternalId))
            {
                var terms = result.Terms[doc.ExternalId];
                foreach (var term in terms)
                {
                    // Unlike stored fields, which are forced to string tokens, WriteValue chooses
                    // the JSON form from the type of term.Value.
                    writer.WriteValue(term.Value);
                }
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// With no requested fields, ID, TIMESTAMP and PUBLISHED are all written. Otherwise only
        /// those named exactly in request.Fields are written.
        /// </summary>
        private static void AddCommon(JsonTextWriter writer, IndexDocument doc, SearchQueryRequest request, SearchResult searchResult)
        {
            // hasFields is false when there is no request, which makes all three common fields
            // appear below.
            bool hasFields = request?.Fields.FastAny() ?? false;

            string fieldName = "ID";
            string value = doc.ExternalId;

            // Contains uses exact string equality here, although IsCommonField ignores case.
            // Fields ["id"] therefore omits ID from this block, while Fields ["ID", "TIMESTAMP"]
            // writes both of those and skips PUBLISHED.
            if (!hasFields || request.Fields.Contains(fieldName))
            {
                writer.WritePropertyName(fieldName);
                var jValue = new JValue(value);
                writer.WriteToken(JsonToken.String, jValue);
            }

            fieldName = "TIMESTAMP";
            if (!hasFields || request.Fields.Contains(fieldName))
            {
                writer.WritePropertyName(fieldName);
                // Dates go out as .NET ticks of 100 nanoseconds, so one second is 10,000,000.
                var jValue = new JValue(doc.Timestamp.Ticks);
                writer.WriteToken(JsonToken.Integer, jValue);
            }

            fieldName = "PUBLISHED";
            if (!hasFields || request.Fields.Contains(fieldName))
            {
                writer.WritePropertyName(fieldName);
                // PUBLISHED is sent as ticks in the same way as TIMESTAMP. For example, one day
                // after DateTime's zero point is 864,000,000,000.
                var jValue = new JValue(doc.Published.Ticks);
                writer.WriteToken(JsonToken.Integer, jValue);
            }

            // Score appears only when the result carries a Score and this document has a value.
            if (searchResult.Score is not null)
            {
                double? val = doc.Score;
                string s = "Score";
                if (val.HasValue)
                {
                    writer.WritePropertyName(s);
                    var jValue = new JValue(val);
                    // The double? is written with JsonToken.Float, and a value of 1.5 appears as
                    // 1.5.
                    writer.WriteToken(JsonToken.Float, jValue);
                }
            }
        }

        /// <summary>
        /// Matches ignore case, so "id" counts as ID. Null or empty gives false.
        /// </summary>
        public static bool IsCommonField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return false;
            }
            // ToUpperInvariant keeps the result independent of the current culture. For example,
            // "id" becomes "ID" even under a Turkish culture, where a culture-aware upper-casing
            // would give a dotted capital I.
            switch (field.ToUpperInvariant())
            {
                case "ID":
                    return true;
                case "TIMESTAMP":
                    return true;
                case "PUBLISHED":
                    return true;
                default:
                    return false;
            }
        }
    }
}
