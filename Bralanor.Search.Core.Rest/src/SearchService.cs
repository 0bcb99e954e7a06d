/*
 * Client for a search server's HTTP API that maps index management, indexing, lookups and searches
 * onto REST calls through an ICallWebApiService. Each call joins the trimmed host in _apiPath with
 * one of the path constants, and Format escapes index names and query text into the placeholders.
 * Management calls discard the response and report failure only through exceptions; queries
 * deserialize the body and usually get null when it is empty. GetByIds first polls IsReady, and
 * IsReady creates the index on a 404, so a read can create an index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Bralanor.Search.Core.Rest.Entities;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Service.Registry.Common.Entities;

namespace Bralanor.Search.Core.Rest;

public sealed class SearchService : RestClientResponseBase, ISearchService
{
    /// <summary>
    /// Field names under which Indexing(SingleDocumentRequest) stores a document's title and text.
    /// </summary>
    public const string ContentField = "content";
    public const string TitleField = "title";

    /// <summary>
    /// Falls back to a new CallWebApiService when a constructor gets null.
    /// </summary>
    private readonly ICallWebApiService _callWebApiService;

    /// <summary>
    /// Each constant is appended to _apiPath as written; constants with {0} or {1} are filled only
    /// through Format.
    /// </summary>
    private const string SearchServerVersion = "/api/v1/search/version";
    private const string SearchInfoPath = "/api/v1/search/info";
    private const string ClearPath = "/api/v1/search/clear";
    private const string CreatePath = "/api/v1/search/create?index={0}";
    private const string DropAndCreatePath = "/api/v1/search/dropAndCreate?index={0}";
    private const string DropPath = "/api/v1/search/drop?name={0}";
    private const string StatePath = "/api/v1/search/state?index={0}";
    private const string FlushPath = "/api/v1/search/flush?index={0}";
    private const string ClosePath = "/api/v1/search/close?index={0}";
    private const string ReindexPath = "/api/v1/search/reindex?index={0}";
    private const string SearchDocPath = "/api/v1/search";
    private const string SearchGetPath = "/api/v1/search?index={0}&text={1}";
    private const string ShortSearchPath = "/api/v1/search/short?index={0}&text={1}";
    private const string IndexIsReady = "/api/v1/search/isReady?index={0}";
    private const string IndexIsExists = "/api/v1/search/isExists?index={0}";
    private const string ExistsPath = "/api/v1/search/exists";
    private const string ParseQueryPath = "/api/v1/search/parseQuery?text={0}";
    private const string LinkDocPath = "/api/v1/search/linkreport";
    private const string DeleteDocPath = "/api/v1/search/delete";
    private const string GetByIdPath = "/api/v1/search/getByIds";
    private const string AddDocIndexingPath = "/api/v1/search/indexing";

    /// <summary>
    /// The host with one trailing slash removed, so each path constant's leading slash joins it
    /// without doubling.
    /// </summary>
    private readonly string _apiPath;

    public SearchService(RestClientResponseSettings settings, ICallWebApiService callWebApiService)
        : base(settings)
    {
        _apiPath = TrimHost(settings.Host);
        _callWebApiService = callWebApiService ?? new CallWebApiService();
    }

    public SearchService(RestClientResponseSettings settings)
        : this(settings, null)
    {
    }

    public SearchService(string host = "http://localhost:2664", ICallWebApiService callWebApiService = null)
        : base(new RestClientResponseSettings { Host = host })
    {
        _apiPath = TrimHost(host);
        _callWebApiService = callWebApiService ?? new CallWebApiService();
    }

    /// <summary>
    /// A null settings object passes a null host, which ends in an ArgumentException from TrimHost.
    /// </summary>
    public SearchService(ISearchServiceSettings settings)
        : this(settings?.ApiUrl, null)
    {
    }

    public SearchService(ISearchServiceSettings settings, ICallWebApiService callWebApiService)
        : this(settings?.ApiUrl, callWebApiService)
    {
    }

    public void CreateIndex(string name)
    {
        CheckName(name);

        // The empty data argument leaves the path unchanged. The result is ignored, so only an
        // exception signals failure.
        _callWebApiService.GetData<JToken>(_apiPath, Format(CreatePath, name), string.Empty);
    }

    public void DropAndCreateIndex(string name)
    {
        CheckName(name);

        _callWebApiService.GetData<JToken>(_apiPath, Format(DropAndCreatePath, name), string.Empty);
    }

    public void DropIndex(string name)
    {
        CheckName(name);

        // Sends a DELETE and names the index in a name parameter rather than index.
        _callWebApiService.DeleteData<JToken>(_apiPath, Format(DropPath, name));
    }

    public void Clear()
    {
        _callWebApiService.GetData<JToken>(_apiPath, ClearPath, string.Empty);
    }

    public void Flush(string name)
    {
        CheckName(name);

        _callWebApiService.GetData<JToken>(_apiPath, Format(FlushPath, name), string.Empty);
    }

    public void Close(string name)
    {
        CheckName(name);

        _callWebApiService.GetData<JToken>(_apiPath, Format(ClosePath, name), string.Empty);
    }

    public void Reindex(string name)
    {
        CheckName(name);

        _callWebApiService.GetData<JToken>(_apiPath, Format(ReindexPath, name), string.Empty);
    }

    public string GetVersion()
    {
        var info = _callWebApiService.GetData<JToken>(_apiPath, SearchServerVersion, string.Empty);

        // For an object, returns its Version property, matched ignoring case. Any other token,
        // such as a bare JSON string, comes back as its text, and an empty body gives null.
        if (info is JObject jObject)
        {
            return jObject.GetValue("Version", StringComparison.OrdinalIgnoreCase)?.ToString();
        }

        return info?.ToString();
    }

    public IndexRepositoryInfo[] GetInfo()
    {
        return _callWebApiService.GetData<IndexRepositoryInfo[]>(_apiPath, SearchInfoPath, string.Empty);
    }

    public IndexRepositoryInfo[] GetState(string name)
    {
        CheckName(name);

        // Both a list and a single object are normalized to an array; anything else, including an
        // empty body, gives an empty array.
        var arrayOrObject = _callWebApiService.GetData<JToken>(_apiPath, Format(StatePath, name), string.Empty);

        if (arrayOrObject is JArray array)
        {
            return array.ToObject<IndexRepositoryInfo[]>();
        }

        if (arrayOrObject is JObject jObject)
        {
            return new[] { jObject.ToObject<IndexRepositoryInfo>() };
        }

        return Array.Empty<IndexRepositoryInfo>();
    }

    public bool IsExists(string name)
    {
        CheckName(name);

        var isExistsResponse = _callWebApiService.GetData<GetIsExistsResponse>(_apiPath, Format(IndexIsExists, name), string.Empty);

        // Also false when the body is empty and the response is null.
        return isExistsResponse is { IsExists: true };
    }

    public bool IsReady(string name)
    {
        CheckName(name);

        try
        {
            var data = _callWebApiService.GetData<JToken>(_apiPath, Format(IndexIsReady, name), string.Empty);

            return ParseIsReady(data);
        }
        catch (Exception ex)
        {
            // SendRaw keeps the original message, and a WebException message for a 404 status
            // includes that code. In that case the index is created and reported as not ready.
            // CreateIndex can itself throw, and any other failure is rethrown unchanged.
            if (ex.Message.Contains("404"))
            {
                CreateIndex(name);

                return false;
            }

            throw;
        }
    }

    public IndexSearchResult Search(SearchDocumentRequest request)
    {
        // Serialized with SearchDocumentRequest's JsonProperty names, so Order is sent as
        // OrderField and Direction as Order. The result is null when the body is empty or contains
        // Errors.
        var data = JsonConvert.SerializeObject(request);

        return _callWebApiService.PostData<IndexSearchResult>(_apiPath, SearchDocPath, data);
    }

    public IndexSearchResult Search(
        string indexName,
        string text,
        string field = null,
        IEnumerable<string> fields = null,
        int? count = null,
        int? offset = null)
    {
        CheckName(indexName);
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("Search query is empty", nameof(text));
        }

        // Format escapes the index and text, and the field and joined list are escaped here; count
        // and offset go in as plain integers. For example, fields title, an empty string and
        // content become &fields=title%2Ccontent.
        var url = new System.Text.StringBuilder(Format(SearchGetPath, indexName, text));
        if (!string.IsNullOrEmpty(field))
        {
            url.Append("&field=").Append(Uri.EscapeDataString(field));
        }

        var fieldList = fields?.Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (fieldList is { Count: > 0 })
        {
            url.Append("&fields=").Append(Uri.EscapeDataString(string.Join(",", fieldList)));
        }

        if (count.HasValue)
        {
            url.Append("&count=").Append(count.Value);
        }

        if (offset.HasValue)
        {
            url.Append("&offset=").Append(offset.Value);
        }

        return _callWebApiService.GetData<IndexSearchResult>(_apiPath, url.ToString(), string.Empty);
    }

    public IndexSearchResult ShortSearch(
        string indexName,
        string text,
        string field = null,
        IEnumerable<string> fields = null,
        int? count = null,
        int? offset = null)
    {
        CheckName(indexName);
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("Search query is empty", nameof(text));
        }

        // Builds the query the same way as Search, but against the short search path.
        var url = new System.Text.StringBuilder(Format(ShortSearchPath, indexName, text));
        if (!string.IsNullOrEmpty(field))
        {
            url.Append("&field=").Append(Uri.EscapeDataString(field));
        }

        var fieldList = fields?.Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (fieldList is { Count: > 0 })
        {
            url.Append("&fields=").Append(Uri.EscapeDataString(string.Join(",", fieldList)));
        }

        if (count.HasValue)
        {
            url.Append("&count=").Append(count.Value);
        }

        if (offset.HasValue)
        {
            url.Append("&offset=").Append(offset.Value);
        }

        return _callWebApiService.GetData<IndexSearchResult>(_apiPath, url.ToString(), string.Empty);
    }

    public void Indexing(SingleDocumentRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Title and text become fields only when non-empty, so a request with neither sends a
        // document with an empty field list.
        var fields = new List<IndexFieldData>();
        if (!string.IsNullOrEmpty(request.Title))
        {
            fields.Add(new IndexFieldData(TitleField, request.Title));
        }

        if (!string.IsNullOrEmpty(request.Text))
        {
            fields.Add(new IndexFieldData(ContentField, request.Text));
        }

        // The single document travels as a one-item bulk request with Date left null.
        Indexing(
            new IndexingDocumentBulkRequest()
            {
                IndexName = request.IndexName,
                Items = new List<IndexDocumentData>
                {
                    new IndexDocumentData()
                    {
                        Id = request.Id,
                        Overwrite = request.Overwrite,
                        PublishTime = request.PublishTime,
                        Timestamp = request.Timestamp,
                        Fields = fields
                    },
                },
            });
    }

    public void Indexing(IndexingDocumentBulkRequest request)
    {
        var data = JsonConvert.SerializeObject(request);

        _callWebApiService.PostData<JToken>(_apiPath, AddDocIndexingPath, data);
    }

    public GetByIdResponse GetByIds(GetDocumentRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // With no ids no request is made: the response has empty Ids, the requested index name and
        // IsReady false.
        if (request.Ids is not { Count: > 0 })
        {
            return new GetByIdResponse { Ids = Array.Empty<string>(), IndexName = request.IndexName };
        }

        // Blocks while polling and throws IndexIsNotReadyException if the index stays unready. A
        // null index name fails here, through CheckName inside IsReady.
        WaitWhileNotReady(request.IndexName);

        var data = JsonConvert.SerializeObject(request);

        var response = _callWebApiService.PostData<GetByIdResponse>(_apiPath, GetByIdPath, data);

        if (response != null)
        {
            // The requested name replaces any index name in the response. A null response, from an
            // empty body or one containing Errors, is returned as is.
            response.IndexName = request.IndexName;
        }

        return response;
    }

    public List<string> GetExistingIds(string indexName, IEnumerable<string> ids)
    {
        CheckName(indexName);

        // Null and empty ids are dropped; if none remain, an empty list is returned without a
        // request.
        var list = ids?.Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (list is not { Count: > 0 })
        {
            return new List<string>();
        }

        // Only IndexName and Ids are set; the other properties are serialized with their defaults,
        // such as Count 0.
        var request = new SearchDocumentRequest
        {
            IndexName = indexName,
            Ids = list
        };

        var data = JsonConvert.SerializeObject(request);

        // A null result becomes an empty list, so callers never receive null.
        return _callWebApiService.PostData<List<string>>(_apiPath, ExistsPath, data) ?? new List<string>();
    }

    public string ParseQuery(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("Search query is empty", nameof(text));
        }

        var res = _callWebApiService.GetData<JToken>(_apiPath, Format(ParseQueryPath, text), string.Empty);

        // Returns the parsed query as indented JSON text, or null when the body is empty.
        return res?.ToString(Formatting.Indented);
    }

    [Obsolete("The API host has no endpoint for linking documents, the call fails with 404")]
    public void LinkDocument(LinkDocumentRequest request)
    {
        var data = JsonConvert.SerializeObject(request);

        _callWebApiService.PostData<JToken>(_apiPath, LinkDocPath, data);
    }

    public void DeleteDocument(DeleteDocumentRequest request)
    {
        var data = JsonConvert.SerializeObject(request);

        // Deletion is sent as a POST with a JSON body, not as an HTTP DELETE.
        _callWebApiService.PostData<JToken>(_apiPath, DeleteDocPath, data);
    }

    private void WaitWhileNotReady(string name)
    {
        var index = 0;
        // IsReady runs before the counter test. For an index that never becomes ready, that means
        // 21 checks and 20 sleeps of 200 ms, about 4 seconds plus request time, before the final
        // check makes 22.
        while (!IsReady(name) && index < 20)
        {
            index++;
            Thread.Sleep(200);
        }

        // The loop can end either way, so one more check decides whether to throw. An index that
        // is already ready costs two calls.
        if (!IsReady(name))
        {
            throw new IndexIsNotReadyException("Index is not ready " + name);
        }
    }

    private static bool ParseIsReady(JToken token)
    {
        switch (token)
        {
            case JObject jObject:
                {
                    // Only a real JSON boolean true counts, with the name matched ignoring case; a
                    // string "true" or a missing property gives false.
                    var value = jObject.GetValue("IsReady", StringComparison.OrdinalIgnoreCase);
                    return value is { Type: JTokenType.Boolean } && (bool)value;
                }

            case JArray jArray:
                {
                    // An empty list is not ready; otherwise every element must be ready, checked
                    // recursively. For example, [{"IsReady":true},{"isready":false}] gives false.
                    if (jArray.Count == 0)
                    {
                        return false;
                    }

                    foreach (var item in jArray)
                    {
                        if (!ParseIsReady(item))
                        {
                            return false;
                        }
                    }

                    return true;
                }

            default:
                // Plain values and null count as not ready.
                return false;
        }
    }

    private static string Format(string path, params string[] args)
    {
        var encoded = new object[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            // Each argument is escaped with Uri.EscapeDataString and a null becomes empty. For
            // example, CreatePath with news index gives /api/v1/search/create?index=news%20index.
            // string.Format throws if there are fewer arguments than placeholders.
            encoded[i] = Uri.EscapeDataString(args[i] ?? string.Empty);
        }

        return string.Format(path, encoded);
    }

    private static void CheckName(string name)
    {
        // Only null and empty names are rejected; whitespace names reach the server.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Index name is empty", nameof(name));
        }
    }

    private static string TrimHost(string host)
    {
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException("Host is empty", nameof(host));
        }

        // Removes one trailing slash only, so h/ becomes h.
        return host.EndsWith("/")
            ? host.Substring(0, host.Length - 1)
            : host;
    }
}
