/*
 * Exposes the search engine over HTTP under api/v1/search. It offers actions to check, create,
 * drop, flush, close and reindex indexes, to index, fetch, delete and search documents, and to
 * parse query text. Most actions look the name up through the search manager, which returns every
 * engine registered under that name. Helpers that need one engine take the first, while the status
 * actions answer for each engine. Search input passes through PrepareSearchRequest or
 * PrepareRequest, which set a default page size of 100 and upper-case the requested field names.
 * Results are reshaped by MapDocumentService, and TimingLog wraps the slower calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bralanor.Search.Api.Host.Controllers.Entities;
using Bralanor.Search.Api.Host.Helpers;
using Bralanor.Search.Api.Host.Services;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Queries.Helpers;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Bralanor.Search.Api.Host.Controllers
{
    /// <summary>
    /// The controller holds no state of its own beyond the three injected services, so every action
    /// works directly on the shared manager and cache.
    /// </summary>
    [ApiController]
    [Route("api/v1/search")]
    public class SearchController : ControllerBase
    {
        private readonly ISearchServiceManager _searchManager;

        private readonly ILocalLogger _localLogger;
        /// <summary>
        /// Written only by ParseQuery in this controller, keyed by the raw query text.
        /// </summary>
        private readonly ICache<string> _cache;


        /// <summary>
        /// SearchController
        /// </summary>
        /// <param name="searchManager"></param>
        /// <param name="localLogger"></param>
        /// <param name="cache"></param>
        public SearchController(ISearchServiceManager searchManager, ILocalLogger localLogger, ICache<string> cache)
        {
            _searchManager = searchManager;
            _localLogger = localLogger;
            _cache = cache;
        }

        [HttpGet]
        [Route("version")]
        public IActionResult Version()
        {
            // Reports the version of the entry assembly, the host process, not of this
            // controller's library.
            return Ok(new { version = Assembly.GetEntryAssembly().GetName().Version.ToString() });
        }

        /// <summary>
        /// Готов ли сервис
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("isReady")]
        public IActionResult IsReady(string index)
        {
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest("Is empty 'index' name");
            }

            // A name can map to several engines. With one engine the body is a single object; with
            // more it is a list that also carries each engine's name, so clients must accept both
            // shapes.
            var searchers = _searchManager.Get(index);
            if (!searchers.FastAny())
            {
                return NotFound();
            }

            if (searchers.Count == 1)
            {
                var searcher = searchers.First();
                var isReady = searcher.IsReady;
                return Ok(new { isReady = isReady });
            }
            else
            {
                var result = new List<object>();
                foreach (var searcher in searchers)
                {
                    var isReady = searcher.IsReady;
                    result.Add(new { isReady = isReady, name = searcher.GetInfo().Name });
                }

                return Ok(result);
            }


        }

        /// <summary>
        /// Проверка на существование индекса
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("isExists")]
        public IActionResult IsExists(string index)
        {
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest("Is empty 'index' name");
            }

            // Unlike the other lookups, this one passes false as the second argument. An empty
            // result gives isExists false rather than a 404.
            var searchers = _searchManager.Get(index, false);
            var value = new { isExists = searchers.FastAny() };
            return Ok(value);
        }

        /// <summary>
        /// Состояние сервиса
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("state")]
        public IActionResult State(string index)
        {
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest("Is empty 'index' name");
            }

            var searcher = _searchManager.Get(index);
            if (!searcher.FastAny())
            {
                return NotFound();
            }

            // Same response shape as IsReady: one info object for a single engine, a list of info
            // objects for several.
            if (searcher.Count == 1)
            {
                var info = searcher.First().GetInfo();
                return Ok(info);
            }
            else
            {
                var result = new List<object>();
                foreach (var s in searcher)
                {
                    result.Add(s.GetInfo());
                }

                return Ok(result);
            }
        }


        /// <summary>
        /// Создать сервис
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("create")]
        public IActionResult Create(string index = null)
        {
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest("Is empty 'index' name");
            }

            // The engine returned by the manager is discarded; the client only gets an empty 200.
            CreateService(index);
            return Ok();
        }


        /// <summary>
        /// Создать сервис
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("dropAndCreate")]
        public IActionResult DropAndCreate(string index = null)
        {
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest("Is empty 'index' name");
            }

            // The drop comes first, so the create call that follows works on a name the manager
            // has just dropped.
            _searchManager.Drop(index);
            CreateService(index);
            return Ok();
        }

        /// <summary>
        /// Запрос
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("")]
        public IActionResult Search([FromBody] SearchDocumentRequest data)
        {
            // PrepareSearchRequest rejects a missing query or field and already replaces a count
            // of 0 or less with 100. The check below only repeats that default.
            var valid = PrepareSearchRequest(data);
            if (!valid)
            {
                return BadRequest();
            }

            if (data.Count == 0)
            {
                data.Count = 100;
            }

            // TimingLog gets the action name and 10000. Disposing it at the end of the block,
            // after mapping, closes the timed span, so mapping time counts too.
            using (new TimingLog(_localLogger, nameof(Search), 10000))
            {
                var result = _searchManager.Search(data);
                var res = MapDocumentService.MapSearch(result);
                return Ok(res);
            }
        }

        /// <summary>
        /// Запрос
        /// </summary>
        /// <param name="text">Запрос</param>
        /// <param name="fields">Multiple Поля через символ ','</param>
        /// <param name="index">Индекс</param>
        /// <param name="field">Поле поиска</param>
        /// <param name="count">Количество на страницу</param>
        /// <param name="offset">Начинать с</param>
        /// <returns></returns>
        [HttpGet]
        [Route("short")]
        public IActionResult ShortSearch(string text, string fields = null, string index = null, string field = null, int? count = null, int? offset = null)
        {
            // With no index name GetService returns null and the action answers 400; a name with
            // no engines throws InvalidOperationException instead.
            var service = GetService(index);
            if (service == null)
            {
                return BadRequest();
            }
            // Builds a short request: the field defaults to "*", 100 results from offset 0, and no
            // highlights unless fields are listed.
            var request = PrepareRequest(service, text, fields, field, count, offset);
            var result = service.Search(request);
            var res = MapDocumentService.MapSearch(result);
            return Ok(res);
        }

        /// <summary>
        /// Запрос
        /// </summary>
        /// <param name="text">Запрос</param>
        /// <param name="fields">Multiple Поля через символ ','</param>
        /// <param name="index">Индекс</param>
        /// <param name="field">Поле поиска</param>
        /// <param name="count">Количество на страницу</param>
        /// <param name="offset">Начинать с</param>
        /// <returns></returns>
        [HttpGet]
        [Route("")]
        public IActionResult SearchGet(string text, string index, string fields = null, string field = null, int? count = null, int? offset = null)
        {
            // The index is required here, unlike ShortSearch; the rest follows the same path
            // through GetService and PrepareRequest.
            if (string.IsNullOrEmpty(index))
            {
                return BadRequest();
            }

            var service = GetService(index);
            var request = PrepareRequest(service, text, fields, field, count, offset);
            var result = service.Search(request);
            var res = MapDocumentService.MapSearch(result);
            return Ok(res);
        }

        /// <summary>
        /// Инфо
        /// </summary>
        /// <returns></returns>
        [Route("info")]
        [HttpGet]
        public IActionResult info()
        {
            // The info is serialized with Newtonsoft here, so the body is this pre-formatted JSON
            // text returned as a string, not an object for the framework to serialize.
            var result = JsonConvert.SerializeObject(_searchManager.GetInfo(), Formatting.Indented);
            return Ok(result);
        }

        /// <summary>
        /// Вернуть документы по идентификаторам
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("getByIds")]
        [HttpPost]
        public IActionResult GetByIds([FromBody] GetDocumentRequest data)
        {
            if (string.IsNullOrEmpty(data?.IndexName))
            {
                return BadRequest();
            }

            if (!data.Ids.FastAny())
            {
                return BadRequest();
            }

            // The log label is taken before Fields is upper-cased, so it shows the fields as sent.
            // Every space is removed, including spaces inside values.
            var requestString = JsonConvert.SerializeObject(data).Replace(" ", "");
            if (data.Fields.FastAny())
            {
                // Field names are upper-cased, as in the search paths, before the manager reads
                // them.
                data.Fields = data.Fields.Select(x => x.ToUpperInvariant()).ToList();
            }

            using (new TimingLog(_localLogger, requestString, 10000))
            {
                var result = _searchManager.Get(data);
                return Ok(MapDocumentService.MapIds(result));
            }
        }

        /// <summary>
        /// Удаление документов
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("delete")]
        [HttpPost]
        public IActionResult Delete([FromBody] DeleteDocumentRequest data)
        {
            using (new TimingLog(_localLogger, "Drop doc", 10000))
            {
                // The request goes to the manager as it is; this action adds no checks of its own
                // and always answers 200 unless the manager throws.
                _searchManager.Delete(data);
                return Ok();
            }
        }

        /// <summary>
        /// Проверка на существование
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("exists")]
        [HttpPost]
        public IActionResult exists([FromBody]  SearchDocumentRequest data)
        {
            // Rejects a request whose Ids list is present but empty.
            if (data?.Ids?.Count <= 0)
            {
                return BadRequest();
            }

            var searcher = GetService(data.IndexName);
            // The answer is serialized with Newtonsoft as indented text and returned as a string.
            var found = searcher.IsExists(data?.Ids);
            return Ok(JsonConvert.SerializeObject(found, Formatting.Indented));
        }

        [Route("parseQuery")]
        [HttpGet]
        public IActionResult ParseQuery(string text)
        {
            // Uses "*", the same default field that PrepareRequest applies.
            var result = SearchQueryParserHelper.Parse(text, "*");
            var value = JsonConvert.SerializeObject(new { result = result }, Formatting.Indented);
            // Stores the serialized result under the raw text and replaces any earlier entry for
            // the same text; no action in this controller reads it back.
            _cache[text] = value;
            return Ok(value);
        }

        [Route("clear")]
        [HttpGet]
        public IActionResult clear()
        {
            _searchManager.Clear();
            // A forced full collection follows, so memory the manager let go of is collected
            // during this request.
            GC.Collect(2, GCCollectionMode.Forced);
            return Ok();
        }

        /// <summary>
        /// Сброс кеша в индексах
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [Route("flush")]
        [HttpGet]
        public IActionResult Flush(string index)
        {
            // Acts only on the first engine under the name. NotFound is returned only for an empty
            // name, because GetService throws for an unknown one.
            var indexer = GetService(index);
            if (indexer == null)
            {
                return NotFound();
            }

            indexer.Flush();
            return Ok();
        }

        /// <summary>
        /// Закрытие индексов
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [Route("close")]
        [HttpGet]
        public IActionResult Close(string index)
        {
            // Closes every engine registered under the name, unlike Flush and Reindex, which touch
            // only the first.
            var indexer = _searchManager.Get(index);
            if (!indexer.FastAny())
            {
                return NotFound();
            }

            foreach (var i in indexer)
            {
                i.Close();
            }

            // Forced collections of generation 1 and then 2 run right after closing, inside this
            // request.
            GC.Collect(1, GCCollectionMode.Forced);
            GC.Collect(2, GCCollectionMode.Forced);
            return Ok();
        }


        /// <summary>
        /// Переиндексация
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [Route("reindex")]
        [HttpGet]
        public IActionResult Reindex(string index)
        {
            var indexer = GetService(index);
            if (indexer == null)
            {
                return NotFound();
            }

            indexer.Reindex();
            return Ok();
        }

        [Route("indexing")]
        [HttpPost]
        public IActionResult indexing([FromBody] DocumentDataIndexRequest data)
        {
            if (data == null)
            {
                return BadRequest("Empty request");
            }

            var date = data.Date ?? DateTime.UtcNow;

            if (data?.Items == null || string.IsNullOrEmpty(data.IndexName))
            {
                return BadRequest();
            }

            // CreateService runs for every batch, and the documents below go to the engine it
            // returns.
            var searcher = CreateService(data.IndexName);
            var documents = new List<IndexDocument>();

            var ids = data.Items.Select(x => x.Id).ToList();
            // Existence is checked once for the whole batch before any delete, so overwrite
            // decisions see the index as it was before this request.
            var exists = searcher.IsExists(ids);

            foreach (var d in data.Items)
            {
                // Items with no fields, or whose GetDocument returns null, are skipped without an
                // error.
                if (d.Fields.FastAny())
                {
                    var doc = d.GetDocument();
                    if (doc != null)
                    {
                        documents.Add(doc);
                        // With Overwrite set and the id already present, the old document is
                        // deleted by its ExternalId before the batch is indexed. Without
                        // Overwrite, an existing id is indexed again with no delete.
                        if (d.Overwrite && exists.Contains(d.Id))
                        {
                            searcher.DeleteDocuments(new List<string> { doc.ExternalId });
                        }
                    }
                }
            }

            if (documents.Any())
            {
                var isReady = searcher.IsReady;
                // All collected documents go to the engine in a single Index call.
                searcher.Index(documents.ToArray());
            }

            return Ok();
        }

        /// <summary>
        /// Дроп индекса
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [Route("drop")]
        [HttpDelete]
        public IActionResult Drop(string name)
        {
            // Takes the query parameter name rather than index, and passes it to the manager
            // without a check.
            _searchManager.Drop(name);
            return Ok();
        }

        private SearchQueryRequest PrepareRequest(ISearchServiceEngine service, string text, string fields = null, string field = null, int? count = null, int? offset = null)
        {
            // A missing field becomes "*", and the engine itself parses the text against that
            // field.
            field = field ?? "*";
            var q = service.Parse(text, field);

            var request = new SearchQueryRequest()
            {
                Field = field,
                Query = q,
                Size = count ?? 100,
                Offset = offset ?? 0,
                ShowHighlight = false,
                IsShort = true
            };

            // Listing fields switches IsShort off. The list is split on commas and upper-cased
            // without trimming, so "title,body" gives TITLE and BODY, but "title, body" keeps "
            // BODY" with its space.
            if (!string.IsNullOrEmpty(fields))
            {
                request.Fields = fields.Split(',').Select(x => x.ToUpperInvariant()).ToList();
                request.IsShort = false;
            }

            return request;
        }

        /// <summary>
        /// Changes data in place. It returns false only when the request, its query or its field is
        /// missing; a count of 0 or less becomes 100, and field names are upper-cased.
        /// </summary>
        private static bool PrepareSearchRequest(SearchDocumentRequest data)
        {
            if (string.IsNullOrEmpty(data?.Query) || string.IsNullOrEmpty(data.Field))
            {
                return false;
            }

            if (data.Count <= 0)
            {
                data.Count = 100;
            }

            if (data.Fields.FastAny())
            {
                data.Fields = data.Fields.Select(x => x.ToUpperInvariant()).ToList();
            }

            return true;
        }

        /// <summary>
        /// Returns null for an empty name and throws InvalidOperationException for a name with no
        /// engines; otherwise it returns the first engine.
        /// </summary>
        private ISearchServiceEngine GetService(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var searchers = _searchManager.Get(name);
            if (!searchers.FastAny())
            {
                throw new InvalidOperationException("Index not found " + name);
            }

            return searchers.FirstOrDefault();
        }

        private ISearchServiceEngine CreateService(string name)
        {
            return _searchManager.Create(name);
        }

    }
}
