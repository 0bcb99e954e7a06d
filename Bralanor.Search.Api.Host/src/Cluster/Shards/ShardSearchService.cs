/*
 * Serves search and get requests against a single shard copy held on this node, using that shard's
 * engine directly. A request becomes an engine query, and the result is turned into a string by
 * MapDocumentService. A null return means there was no local shard or ready engine, or, for
 * search, an empty query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Controllers.Entities;
using Bralanor.Search.Api.Host.Services;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster.Shards;

/// <summary>Читает локальные шарды напрямую.</summary>
public sealed class ShardSearchService : IShardSearchService
{
	public ShardSearchService(IClusterShardManager shardManager, ISearchServiceManager searchManager)
	{
		_shardManager = shardManager;
		_searchManager = searchManager;
	}

	private readonly IClusterShardManager _shardManager;
	private readonly ISearchServiceManager _searchManager;

	/// <summary>
	/// Page size used when the request asks for zero or fewer hits.
	/// </summary>
	private const int DefaultCount = 100;

	/// <inheritdoc />
	public string Search(ShardSearchRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		SearchDocumentRequest body = request.Request;
		ISearchServiceEngine engine = GetEngine(request.IndexName, request.Shard);
		// A missing shard, an engine that is not ready, or an empty query gives null rather than
		// an empty result.
		if (engine == null || string.IsNullOrEmpty(body?.Query))
		{
			return null;
		}

		// No field means all fields, written as "*", and the same value is passed to the query
		// parser.
		string field = string.IsNullOrEmpty(body.Field) ? "*" : body.Field;
		// Paging always starts at 0; the query runs in short mode, and highlighting is shown only
		// when the request is not short.
		SearchQueryRequest search = new()
		{
			Field = field,
			Query = (Core.Searcher.Entities.Query) engine.Parse(body.Query, field),
			Size = body.Count > 0 ? body.Count : DefaultCount,
			Offset = 0,
			Fields = ToUpper(body.Fields),
			Ids = body.Ids,
			StartTimestamp = body.StartTimestamp,
			EndTimestamp = body.EndTimestamp,
			StartPublish = body.StartPublish,
			EndPublish = body.EndPublish,
			Order = body.Order.GetValueOrDefault(),
			OrderField = body.OrderField,
			IsShort = true,
			ShowHighlight = !body.IsShort
		};

		SearchResult result = engine.Search(search);
		// When the engine leaves Request null, the query built here is filled in before mapping.
		result.Request ??= search;
		return MapDocumentService.MapSearch(result);
	}

	/// <inheritdoc />
	public string Get(ShardGetRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		ISearchServiceEngine engine = GetEngine(request.IndexName, request.Shard);
		if (engine == null)
		{
			return null;
		}

		// Without ids no lookup is made and the result has zero hits; both counts equal the number
		// of documents returned.
		List<Core.Documents.IndexDocument> documents = request.Ids?.Count > 0 ? engine.GetDocuments(request.Ids) : new List<Core.Documents.IndexDocument>();
		SearchResult result = new()
		{
			Documents = documents,
			TotalHits = documents.Count,
			ScoreDocs = documents.Count,
			IsReady = true,
			ReadyIndexes = 1,
			Request = new SearchQueryRequest { Fields = ToUpper(request.Fields), IsShort = false }
		};

		return MapDocumentService.MapSearch(result);
	}

	private ISearchServiceEngine GetEngine(string indexName, int shard)
	{
		LocalShard local = _shardManager.Get(indexName, shard);
		if (local == null)
		{
			return null;
		}

		// The engine is obtained by the shard's engine name and used only once it reports ready.
		ISearchServiceEngine engine = _searchManager.Create(local.EngineName);
		return engine.IsReady ? engine : null;
	}

	private static List<string> ToUpper(List<string> fields)
	{
		// Field names are upper-cased with the invariant culture, and a null or empty list stays
		// null.
		return fields?.Count > 0 ? fields.Select(x => x.ToUpperInvariant()).ToList() : null;
	}
}
