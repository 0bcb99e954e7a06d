/*
 * Search endpoints under api/v1/Search. Result and Count validate the posted request, stamp it
 * with the signed-in user and pass it to the search service. Like, GetLastForUser and GetPopular
 * read query statistics scoped to that user and reduce each one to its query text and count. The
 * Obsolete attribute with error set to true makes any code that names this class fail to compile.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.SearchQueryStatistics;
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Obsolete("Delete", true)]
	[Authorize]
	[Route("api/v1/[controller]")]
	public class SearchController : BaseController
	{
		private readonly IEntitySearchService _entitySearchService;
		private readonly ISearchQueryStatisticRepository _queryStatisticRepository;

		public SearchController(IEntitySearchService entitySearchService, 
			ISearchQueryStatisticRepository queryStatisticRepository)
		{
			_entitySearchService = entitySearchService;
			_queryStatisticRepository = queryStatisticRepository;
		}

		[HttpPost("[action]")]
		public SearchResponse Result([FromBody]SearchRequest request)
		{
			Validate(request);
			return _entitySearchService.Search(request);
		}

		/// <summary>
		/// Throws ApiException with BadRequest for a null request or an empty query; the error
		/// middleware turns that into the matching status. On success it sets request.User, so both
		/// actions search as the current user whatever the client sent.
		/// </summary>
		private void Validate(SearchRequest request)
		{
			if (request == null)
				throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");
			if (string.IsNullOrEmpty(request.Query))
				throw new ApiException(ApiStatusCode.BadRequest, "Query can not be empty");
			request.User = CurrentIdentity.User;
		}

		[HttpPost("[action]")]
		public SearchCountResponse[] Count([FromBody]SearchRequest request)
		{
			Validate(request);
			return _entitySearchService.GetCounters(request);
		}

		[HttpGet("[action]")]
		public SearchQueryStatisticModelData[] Like(string query)
		{
			return _queryStatisticRepository.Like(query, CurrentIdentity.User).Select(Map).ToArray();
		}

		[HttpGet("[action]")]
		public SearchQueryStatisticModelData[] GetLastForUser()
		{
			return _queryStatisticRepository.GetLastUser(CurrentIdentity.User).Select(Map).ToArray();
		}

		[HttpGet("[action]")]
		public SearchQueryStatisticModelData[] GetPopular()
		{
			return _queryStatisticRepository.GetMostPopular(CurrentIdentity.User).Select(Map).ToArray();
		}

		/// <summary>
		/// Keeps only Query and Count from each statistic row.
		/// </summary>
		private static SearchQueryStatisticModelData Map(SearchQueryStatistic x)
		{
			return new SearchQueryStatisticModelData() {
				Query = x.Query,
				Count = x.Count
			};
		}
	}

	public sealed class SearchQueryStatisticModelData
	{
		public string Query { get; set; }
		public long Count { get; set; }
	}
}
