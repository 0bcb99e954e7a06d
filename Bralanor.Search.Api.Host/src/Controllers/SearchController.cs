/*
 * Serves the search index over HTTP under api/v1/search. It covers index lifecycle and state,
 * queries, lookup and deletion of documents, bulk indexing and maintenance tools. Most actions
 * delegate to the injected ISearchServiceManager, either directly or through the first engine that
 * GetService picks for a name. Engine results are mapped by MapDocumentService before they are
 * returned. While the manager reports an index as converting, the readiness, existence and state
 * endpoints answer from that flag alone. Requested field names are upper-cased with the invariant
 * culture before they reach the engines.
 */
using Bralanor.Search.Api.Host.Controllers.Entities;
using Bralanor.Search.Api.Host.Helpers;
using Bralanor.Search.Api.Host.Services;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Queries.Helpers;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Api.Host.Controllers;

/*
 * * https://lucene.apache.org/core/2_9_4/ru/queryparsersyntax.html
 * * https://opensearch.org/
 */
[ApiController]
[Route("api/v1/search")]
public class SearchController : ControllerBase
{
    private readonly ISearchServiceManager _searchManager;
    private readonly ILocalLogger _localLogger;
    /// <summary>
    /// Used only by ParseQuery, keyed by the raw query text.
    /// </summary>
    private readonly ICache<string> _cache;

    public SearchController(ISearchServiceManager searchManager, ILocalLogger localLogger, ICache<string> cache)
    {
        _searchManager = searchManager;
        _localLogger = localLogger;
        _cache = cache;
    }

    #region Index

    [HttpGet]
    [Route("version")]
    public IActionResult Version()
    {
        var value = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

        var data = new { Version = value.ToString() };
        return Ok(data);
    }

    [HttpGet]
    [Route("isReady")]
    public IActionResult IsReady(string index)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        // A converting index reports not ready without any engine lookup, so callers that poll it
        // keep waiting.
        if (_searchManager.IsConverting(index))
        {
            var converting = new { IsReady = false };
            return Ok(converting);
        }

        var services = _searchManager.Get(index);
        if (services.FastAny() == false)
            return NotFound();

        // One engine yields a bare {IsReady} object, while several yield an array of {IsReady,
        // Name}, so clients must accept both shapes.
        if (services.Count == 1)
        {
            var result = new { services.First().IsReady };
            return Ok(result);
        }

        var results = new List<object>();
        foreach (var service in services)
            results.Add(new { service.IsReady, service.GetInfo().Name });

        return Ok(results);
    }

    [HttpGet]
    [Route("isExists")]
    public IActionResult IsExists(string index)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        // A converting index counts as existing even though its engines are not queried.
        if (_searchManager.IsConverting(index))
        {
            var converting = new { IsExists = true };
            return Ok(converting);
        }

        // Existence here means only that this lookup, called with false unlike the others, returns
        // at least one engine.
        var engines = _searchManager.Get(index, false);
        var data = new { IsExists = engines.FastAny() };
        return Ok(data);
    }

    [HttpGet]
    [Route("state")]
    public IActionResult State(string index)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        if (_searchManager.IsConverting(index))
        {
            var converting = new { Name = index, IsReady = false, Status = "Converting" };
            return Ok(converting);
        }

        var engines = _searchManager.Get(index);
        if (engines.FastAny() == false)
            return NotFound();

        // The result has the same two shapes as IsReady: one info object for a single engine, or
        // an array for several.
        if (engines.Count == 1)
        {
            var info1 = engines.First().GetInfo();
            return Ok(info1);
        }

        var results = new List<object>();
        foreach (var service in engines)
        {
            var info = service.GetInfo();
            results.Add(info);
        }

        return Ok(results);
    }

    [HttpGet]
    [Route("create")]
    public IActionResult Create(string index = null)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        CreateService(index);
        return Ok();
    }

    [HttpGet]
    [Route("dropAndCreate")]
    public IActionResult DropAndCreate(string index = null)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        // The drop runs first, so the create that follows starts from an empty index.
        _searchManager.Drop(index);
        CreateService(index);
        return Ok();
    }
    #endregion

    #region Search

    [HttpPost]
    [Route("")]
    public IActionResult Search([FromBody] SearchDocumentRequest data)
    {
        // PrepareSearchRequest rejects a null body or an empty Query or Field, defaults Count and
        // upper-cases Fields.
        if (PrepareSearchRequest(data) == false)
            return BadRequest();

        if (data.Count == 0)
            data.Count = 100;

        // Disposing the TimingLog at the end of the block logs the time of both the search and the
        // mapping under the label Search.
        using (new TimingLog(_localLogger, "Search"))
        {
            var searchResult = _searchManager.Search(data);
            var result = MapDocumentService.MapSearch(searchResult);

            return Ok(result);
        }
    }

    [HttpGet]
    [Route("short")]
    public IActionResult ShortSearch(string text, string fields = null, string index = null, string field = null, int? count = null, int? offset = null)
    {
        if (string.IsNullOrEmpty(index))
            return BadRequest("Is empty 'index' name");

        // GetService throws InvalidOperationException when the manager has no engines for the
        // name, and only its first engine is queried.
        var service = GetService(index);
        var request = PrepareRequest(service, text, fields, field, count, offset);
        var result = service.Search(request);
        var response = MapDocumentService.MapSearch(result);
        return Ok(response);
    }

    [HttpGet]
    [Route("")]
    public IActionResult SearchGet(string text, string index, string fields = null, string field = null, int? count = null, int? offset = null)
    {
        // This check matches ShortSearch but returns a bare BadRequest without a message.
        if (string.IsNullOrEmpty(index))
            return BadRequest();

        var service = GetService(index);
        var request = PrepareRequest(service, text, fields, field, count, offset);
        var result = service.Search(request);
        var response = MapDocumentService.MapSearch(result);

        return Ok(response);
    }

    [Route("info")]
    [HttpGet]
    public IActionResult info()
    {
        var data = _searchManager.GetInfo();
        // Serialized ahead of time, so the response body is the indented JSON text itself.
        var result = JsonConvert.SerializeObject(data, Formatting.Indented);
        return Ok(result);
    }

    #endregion

    #region IndexOperation

    [Route("getByIds")]
    [HttpPost]
    public IActionResult GetByIds([FromBody] GetDocumentRequest data)
    {
        // An index name and at least one id are required, and a null body fails the first test
        // through the null-conditional.
        if (string.IsNullOrEmpty(data?.IndexName) || data.Ids.FastAny() == false)
            return BadRequest();

        // The log label is the request serialized with its spaces stripped. It is taken before
        // Fields are upper-cased, so it shows field names as they were sent.
        var request = JsonConvert.SerializeObject(data).Replace(" ", "");

        if (data.Fields.FastAny())
            data.Fields = data.Fields.Select(x => x.ToUpperInvariant()).ToList();

        using (new TimingLog(_localLogger, request))
        {
            var result = _searchManager.Get(data);
            var response = MapDocumentService.MapIds(result);

            return Ok(response);
        }
    }

    [Route("delete")]
    [HttpPost]
    public IActionResult Delete([FromBody] DeleteDocumentRequest data)
    {
        using (new TimingLog(_localLogger, "Drop doc"))
        {
            _searchManager.Delete(data);
            return Ok();
        }
    }

    [Route("exists")]
    [HttpPost]
    public IActionResult exists([FromBody] SearchDocumentRequest data)
    {
        if (data?.Ids?.Count <= 0)
            return BadRequest();

        // Only the first engine of the named index is checked for the ids.
        var service = GetService(data.IndexName);
        var engines = service.IsExists(data?.Ids);
        var result = JsonConvert.SerializeObject(engines, Formatting.Indented);
        return Ok(result);
    }
    #endregion

    #region Tools

    [Route("parseQuery")]
    [HttpGet]
    public IActionResult ParseQuery(string text)
    {
        // The text is parsed against "*", the same default field that PrepareRequest uses. The
        // JSON is stored in the cache under the raw text, replacing any earlier entry for that
        // text.
        var query = SearchQueryParserHelper.Parse(text, "*");
        var data = new { Search = query };
        var result = JsonConvert.SerializeObject(data, Formatting.Indented);
        _cache[text] = result;
        return Ok(result);
    }

    [Route("clear")]
    [HttpGet]
    public IActionResult clear()
    {
        // Clear takes no index name. The forced full collection that follows reclaims the released
        // memory at once.
        _searchManager.Clear();

        // ReSharper disable once RedundantArgumentDefaultValue
        GC.Collect(2, GCCollectionMode.Forced);
        return Ok();
    }

    [Route("flush")]
    [HttpGet]
    public IActionResult Flush(string index)
    {
        var service = GetService(index);
        // GetService returns null only for an empty name, which maps to NotFound, while an unknown
        // name throws instead.
        if (service == null)
            return NotFound();

        service.Flush();
        return Ok();
    }

    [Route("close")]
    [HttpGet]
    public IActionResult Close(string index)
    {
        var services = _searchManager.Get(index);
        if (services.FastAny() == false)
            return NotFound();

        // Every engine of the index is closed, and then generation-1 and generation-2 collections
        // are forced.
        foreach (var service in services)
            service.Close();

        GC.Collect(1, GCCollectionMode.Forced);

        // ReSharper disable once RedundantArgumentDefaultValue
        GC.Collect(2, GCCollectionMode.Forced);
        return Ok();
    }

    [Route("reindex")]
    [HttpGet]
    public IActionResult Reindex(string index)
    {
        var service = GetService(index);
        if (service == null)
            return NotFound();

        service.Reindex();
        return Ok();
    }

    [Route("indexing")]
    [HttpPost]
    public IActionResult indexing([FromBody] DocumentDataIndexRequest data)
    {
        if (data == null)
            return BadRequest("Empty request");

        var now = data.Date ?? DateTime.UtcNow;

        if (data?.Items == null || string.IsNullOrEmpty(data.IndexName))
            return BadRequest();

        // The engine comes from the manager's Create rather than GetService, so an unknown index
        // name does not throw here.
        var service = CreateService(data.IndexName);
        var list = new List<IndexDocument>();
        var ids = data.Items.Select(x => x.Id).ToList();
        // Existence of all incoming ids is checked once, before any delete or indexing step.
        var exists = service.IsExists(ids);
        foreach (var item in data.Items)
        {
            // Items with no fields, or whose GetDocument returns null, are skipped silently and
            // are not counted as errors.
            if (item.Fields.FastAny() == false)
                continue;

            var document = item.GetDocument();
            if (document == null)
                continue;

            list.Add(document);
            // With Overwrite set, an already stored id is deleted by its ExternalId before the
            // batch is indexed.
            if (item.Overwrite && exists.Contains(item.Id))
                service.DeleteDocuments(new List<string> { document.ExternalId });
        }

        if (list.Any())
        {
            var oldReady = service.IsReady;
            // All accepted documents go to the engine in a single Index call.
            service.Index(list.ToArray());
        }

        return Ok();
    }

    [Route("drop")]
    [HttpDelete]
    public IActionResult Drop(string name)
    {
        _searchManager.Drop(name);
        return Ok();
    }
    #endregion

    private SearchQueryRequest PrepareRequest(ISearchServiceEngine service, string text, string fields = null, string field = null, int? count = null, int? offset = null)
    {
        // A null field becomes "*", which is used both for parsing and as the request's Field.
        field = field ?? "*";
        var query = service.Parse(text, field);

        // By default the request asks for 100 results from offset 0, in short form and without
        // highlighting.
        var data = new SearchQueryRequest
        {
            Field = field,
            Query = query,
            Size = count ?? 100,
            Offset = offset ?? 0,
            ShowHighlight = false,
            IsShort = true
        };

        if (string.IsNullOrEmpty(fields) == false)
        {
            // Split does not trim, so "title, body" becomes TITLE and " BODY". Any field list also
            // switches IsShort off.
            data.Fields = fields.Split(',').Select(x => x.ToUpperInvariant()).ToList();
            data.IsShort = false;
        }

        return data;
    }

    private static bool PrepareSearchRequest(SearchDocumentRequest data)
    {
        if (string.IsNullOrEmpty(data?.Query) || string.IsNullOrEmpty(data.Field))
            return false;

        // A Count of zero or below becomes 100, so every request that passes this method has a
        // positive Count.
        if (data.Count <= 0)
            data.Count = 100;

        if (data.Fields.FastAny())
            data.Fields = data.Fields.Select(x => x.ToUpperInvariant()).ToList();

        return true;
    }

    private ISearchServiceEngine GetService(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        // When an index has several engines, only the first is returned.
        var services = _searchManager.Get(name);
        if (services.FastAny() == false)
            throw new InvalidOperationException("Index not found " + name);

        return services.FirstOrDefault();
    }

    private ISearchServiceEngine CreateService(string name)
    {
        return _searchManager.Create(name);
    }
}
