using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Queries;
using Bralanor.Search.Core.Queries.Containers;
using Bralanor.Search.Core.Queries.Helpers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Interfaces;
using System;
using System.Linq;
using System.Threading;

namespace Bralanor.Search.Core
{
	/// <summary>
	/// Фасад поискового сервиса
	/// </summary>
	public class SearchServiceEngine : ISearchServiceEngine
	{
		#region Fields
		/// <summary>
		/// Инстанс индекса
		/// </summary>
		private readonly IDocumentIndex _repository;
        /// <summary>
        /// Кэш запросов
        /// </summary>
        private readonly Dictionary<string, GroupContainer> _cache;
        /// <summary>
        /// Время последнего использования
        /// </summary>
        private DateTime _lastUsage;
        /// <summary>
        /// Интервал обновления _lastUsage (ms)
        /// </summary>
        private const long LastUsageResolutionMs = 1000;
        /// <summary>
        /// Последнее записанное значение Environment.TickCount64
        /// </summary>
        private long _lastUsageTick = long.MinValue;
		#endregion

		#region Constructor
		/// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="repository"></param>
        public SearchServiceEngine(IDocumentIndex repository)
		{
			_cache = new Dictionary<string, GroupContainer>();
            _repository = repository;
			SetLastUsage();
		}
		#endregion

		#region Implementation of ISearchServiceEngine
		/// <summary>
		/// Проверка наличия документов в индексе, возвращает список ID существующих документов
		/// </summary>
		/// <param name="ids"></param>
		/// <returns></returns>
		public List<string> IsExists(List<string> ids)
		{
			SetLastUsage();
			return _repository.Exists(ids);
		}

		/// <inheritdoc />
		public List<IndexDocument> GetDocuments(List<string> ids)
		{
			var docs = _repository.Get(ids).ToList();
			if (!docs.FastAny()) return docs;

			// Parallel to docs by index. A null entry marks a document with no fields, which is
			// returned as is without cloning.
			var termsByDoc = new List<IndexFieldTerm[]>[docs.Count];
			var neededTermIds = new HashSet<long>();
			for (var i = 0; i < docs.Count; i++)
			{
				var fields = docs[i]._fields;
				if (!fields.FastAny()) continue;
				var rows = new List<IndexFieldTerm[]>(fields.Count);
				foreach (var field in fields)
				{
					var termsArr = field.Terms;
					// The array is added before the null check so that row positions always match
					// field positions; the later loop indexes clone._fields by the same fi.
					rows.Add(termsArr);
					if (termsArr == null) continue;
					foreach (var t in termsArr)
						neededTermIds.Add(t._termId);
				}
				termsByDoc[i] = rows;
			}

			var dict = new Dictionary<long, string>(neededTermIds.Count);
			// All distinct term ids across every document are resolved in one GetTerms call, which
			// is skipped entirely when no terms were collected.
			var storeList = neededTermIds.Count > 0
				? _repository.GetTerms(neededTermIds.ToList())
				: null;
			if (storeList != null)
			{
				foreach (var t in storeList)
				{
					if (t == null) continue;
					// Null entries are skipped, and TryAdd keeps the first value when the store
					// returns an id twice.
					dict.TryAdd(t.Id, t.Value);
				}
			}

			var result = new List<IndexDocument>(docs.Count);
			for (var di = 0; di < docs.Count; di++)
			{
				var doc = docs[di];
				var termRows = termsByDoc[di];
				if (termRows == null)
				{
					// Доки без полей: возвращаем тот же экземпляр, без IndexDocument.Clone.
					result.Add(doc);
					continue;
				}
				var clone = doc.Clone();
				for (var fi = 0; fi < termRows.Count; fi++)
				{
					var termsArr = termRows[fi];
					if (termsArr == null) continue;
					foreach (var t in termsArr)
					{
						// Ids the store did not return get a null word.
						t._word = dict.TryGetValue(t._termId, out var w) ? w : null;
					}
					// The term objects here are the ones read from the fetched document's own
					// field arrays, so the word is written onto them in place and that same array
					// is then attached to the clone. This relies on the clone keeping the original
					// field count and order.
					clone._fields[fi]._terms = termsArr;
				}
				result.Add(clone);
			}
			return result;
		}

		/// <summary>
		/// Удаление документов
		/// </summary>
		/// <param name="ids"></param>
		public void DeleteDocuments(List<string> ids)
		{
			_repository.Delete(ids);
		}

        /// <summary>
        /// Основной метод поиска
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public SearchResult Search(SearchQueryRequest request)
        {
			SetLastUsage();

			var top = _repository.Search(request);
            // An index that is not ready yields a result holding only the request.
            if(!top.IsReady) return new SearchResult { Request = request };
            return MapSearchFull(request, top);
        }

        /// <summary>
		/// Сброс файла
		/// </summary>
		public void Flush()
		{
			SetLastUsage();
			_repository.Flush();
		}

		/// <summary>
		/// Добавление документов
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public void Index(IndexDocument[] items)
		{
			SetLastUsage();
			_repository.Save(items);
		}

        /// <summary>
        /// Парсинг строки запроса
        /// </summary>
        /// <param name="query"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public BooleanQuery Parse(string query, string field)
        {
            // An empty query returns an empty BooleanQuery without parsing or updating the
            // last-usage time.
            if(string.IsNullOrEmpty(query)) return new BooleanQuery();
			SetLastUsage();

            // Upper-casing makes cached parses shared between queries that differ only in letter
            // case.
            var upperCaseQuery = query.ToUpperInvariant();
            var key = upperCaseQuery + field;
            GroupContainer parseResult = null;
            lock(_cache)
            {
            if(!_cache.ContainsKey(key))
            {
                var report = new QueryParser();
                parseResult = report.Parse(upperCaseQuery, field);
            }
            else
            {
                parseResult = _cache[key];
            }

            // Once the cache passes 10000 entries it is emptied before the current key is stored,
            // so it never holds more than 10001. A cache hit is written back as well, which puts
            // it back after a clear.
            if(_cache.Count > 10000) _cache.Clear();
            _cache[key] = parseResult;
            }

            var groups = SearchQueryParserHelper.GetQuery(parseResult, field) as BooleanQuery;
			SetLastUsage();
            return groups;
        }


		/// <summary>
		/// Получение информации о текущем индексе
		/// </summary>
		/// <returns></returns>
		public IndexRepositoryInfo GetInfo()
		{
			var info = _repository.GetIndexInfo();
			info.LastUsage = _lastUsage;
			return info;
		}

        /// <summary>
        /// Slices an in-memory result list:
        /// skip the first <paramref name="offset"/> rows, then take at most <paramref name="size"/>.
        /// </summary>
        private static IList<T> GetPage<T>(IList<T> elements, int offset, int size)
        {
            var total = elements.Count;
            if(offset < 0) offset = 0;
            if(size < 0) size = 0;
            // When the whole list fits in the first page, the same List instance is returned
            // without copying.
            if(offset == 0 && total <= size && elements is List<T>) return elements;

            // The long sum keeps offset + size from overflowing, e.g. offset 10 with size
            // int.MaxValue. With total 25, offset 20 and size 10, end is 25 and 5 rows are taken.
            var end = (int)Math.Min(total, (long)offset + size);
            // If offset is past the end, capacity is 0 and the loop does not run.
            var result = new List<T>(Math.Max(end - offset, 0));
            for(var i = offset; i < end; i++) result.Add(elements[i]);
            return result;
        }

        /// <summary>
        /// Сбор и группировка результата
        /// </summary>
        /// <param name="request"></param>
        /// <param name="top"></param>
        /// <returns></returns>
        public SearchResult MapSearchFull(SearchQueryRequest request, TopFieldDocsShard top)
        {
			SetLastUsage();
			var result = new SearchResult
            {
                Request = request,
                Terms = new Dictionary<string, List<Common.Entities.Terms.Term>>(),
                IsReady = top.IsReady
            };

            var total = 0; // количество
            // Short results without highlights are built from shard hits alone, with no document
            // fetch. The list is presized to the sum of all FoundDocs counts.
            if(request.IsShort == true && !request.ShowHighlight)
            {
                var init = 0;
                foreach(var obj in top.ShardResult) init += obj.FoundDocs?.Count ?? 0;
                result.Documents = new List<IndexDocument>(init);
            }

            var now = DateTime.UtcNow;
            foreach(var item in top.ShardResult)
            {
                // Hits are counted from every shard, including shards with no returned documents.
                total += item.TotalHits;
                if(!item.FoundDocs.FastAny()) continue;
                if(request.IsShort == true && !request.ShowHighlight)
                {
                    foreach(var shortDoc in item.FoundDocs.Values)
                    {
                        // Missing dates fall back to one shared now, taken once per call.
                        var doc = IndexDocument.CreateShort(shortDoc.ExternalId, shortDoc.Id, shortDoc.Published ?? now, shortDoc.Timestamp ?? now);
                        doc._score = shortDoc.Score;
                        result.Documents.Add(doc);
                    }
                    continue;
                }

                var docsRequest = GetRequest(request, item);
                var documents = _repository.Get(docsRequest);
                if(documents == null) continue;
                foreach(var document in documents)
                {
                    result.Documents.Add(document);
                    if(item.FoundDocs.ContainsKey(document._id))
                    {
                        var found = item.FoundDocs[document._id];
                        document._score = found.Score;
                    }
                }

                // Prepare highlights
                if(request.ShowHighlight)
                {
                    foreach(var foundDoc in item.FoundDocs.Values)
                    {
                        // Entries are keyed by ExternalId, so a later shard with the same
                        // ExternalId overwrites an earlier one.
                        if(foundDoc.ExternalId == null) continue;
                        if(foundDoc.Terms != null) result.Terms[foundDoc.ExternalId] = foundDoc.Terms;
                        if(foundDoc.Highlights != null) result.Highlights[foundDoc.ExternalId] = foundDoc.Highlights;
                        result.Score[foundDoc.ExternalId] = foundDoc.Score;
                    }
                }
            }

            // Ordering after aggregation to keep sequence top-down
            result.Documents = request.GetOrderedDocuments(result.Documents);

            // Global skip/take over the ordered merged list
            var page = GetPage(result.Documents, request.Offset, request.Size ?? 100);
            // An empty page yields no documents while TotalHits still reports the total.
            result.TotalHits = total;
            result.Documents = page;
            result.ScoreDocs = page.Count;
            return result;
        }

        /// <summary>
        /// Получение запроса документов
        /// </summary>
        /// <param name="request"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private DocumentRequest GetRequest(SearchQueryRequest request, TopFieldDocs item)
        {
            var isShort = false;
            if(request.Fields != null && request.Fields.All(IsCommonField)) isShort = true;
            if(request.IsShort.HasValue) isShort = request.IsShort.Value;
            var docsRequest = new DocumentRequest
            {
                IsShort = isShort,
                Ids = item.FoundDocs.Select(x => x.Key).ToList(),
                Shard = item.Shard,
                TimeStampFrom = request.StartTimestamp,
                TimeStampTo = request.EndTimestamp
            };
            return docsRequest;
        }

		/// <summary>
		/// Время последнего использования
		/// </summary>
		private void SetLastUsage()
		{
			// Throttle DateTime.UtcNow updates to once per LastUsageResolutionMs.
			var nowTick = Environment.TickCount64;
			var lastTick = Interlocked.Read(ref _lastUsageTick);
			// Environment.TickCount64 is monotonic and unaffected by clock changes. The
			// long.MinValue sentinel forces the first write, and after that _lastUsage can lag
			// real use by up to LastUsageResolutionMs.
			if (lastTick != long.MinValue && nowTick - lastTick < LastUsageResolutionMs) return;
			Interlocked.Exchange(ref _lastUsageTick, nowTick);
			_lastUsage = DateTime.UtcNow;
		}
        #endregion

        /// <summary>
        /// Это короткое поле
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool IsCommonField(string field)
        {
            if(string.IsNullOrEmpty(field)) return false;
            switch(field.ToUpperInvariant())
            {
                case "ID": return true;
                case "TIMESTAMP": return true;
                case "PUBLISHED": return true;
            }

            return false;
        }

		/// <summary>
		/// Проверяет готовность индекса
		/// </summary>
		/// <returns></returns>
		public bool IsReady => _repository.IsReady;

		/// <summary>
		/// Статус индекса
		/// </summary>
		/// <returns></returns>
		public IndexState State => _repository.IndexState;

		/// <summary>
		/// Очистка индекса
		/// </summary>
		public void Clear()
		{
			_repository.Clear();
		}

		/// <summary>
		/// Метод закрытия индекса
		/// </summary>
		public void Close()
		{
			// Only a Ready index is closed. Not-loaded and unloaded indexes, and any other state,
			// are left as they are.
			if(_repository.IndexState == IndexState.NotLoaded || _repository.IndexState == IndexState.Unloaded) return;
			// идет индексирование/переиндексация, нет смысла закрывать - сначала дождемся завершения индексирования
			if(_repository.IndexState == IndexState.Ready) _repository.Close();
		}

		/// <summary>
		/// Удаление индекса
		/// </summary>
		public void Drop()
		{
			_repository.Drop();
		}

		/// <summary>
        /// Возвращает время последнего использования
        /// </summary>
        /// <returns></returns>
        public DateTime GetLastUsage()
        {
            return _lastUsage;
        }

        /// <summary>
        /// Индекс
        /// </summary>
        public IDocumentIndex DocumentIndex => _repository;

		/// <summary>
		/// Флаг, показывающий, что с индексом идет работа
		/// </summary>
		public bool IsBusy { get; set; }

		/// <summary>
		/// Добавление фильтров
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public void AddFilter(List<DocumentFilter> items)
		{
			_repository.AddFilter(items);
		}

        /// <summary>
        /// Переиндексация удаленных документов
        /// </summary>
        /// <returns></returns>
        public void Reindex()
        {
            _repository.Reindex();
        }
    }
}
