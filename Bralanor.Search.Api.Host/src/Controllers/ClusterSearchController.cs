/*
 * Serves search and document lookups on a cluster index by delegating to
 * IClusterSearchCoordinator, which returns finished JSON and a status code that ToResult writes
 * out unchanged. The GET variant only rebuilds a SearchDocumentRequest from query-string values,
 * then follows the same path as POST. No endpoint here checks ClusterSettings.
 */
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Cluster.Shards;
using Bralanor.Search.Core.Indexes.Requests;
using Microsoft.AspNetCore.Mvc;

namespace Bralanor.Search.Api.Host.Controllers
{
    [ApiController]
    [Route("api/v1/cluster/indexes/{name}")]
    public sealed class ClusterSearchController : ControllerBase
    {
        private readonly IClusterSearchCoordinator _coordinator;

        public ClusterSearchController(IClusterSearchCoordinator coordinator)
        {
            _coordinator = coordinator;
        }

        [HttpPost("search")]
        public async Task<IActionResult> Search(string name, [FromBody] SearchDocumentRequest request, CancellationToken cancellationToken)
        {
            var result = await _coordinator.SearchAsync(name, request, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        /// <summary>
        /// Тот же запрос в query-string. В отличие от POST /search (тело — сырой
        /// SearchDocumentRequest), здесь параметры привычные: ?text, &field, &fields,
        /// &count, &offset…
        /// </summary>
        [HttpGet("search")]
        public async Task<IActionResult> SearchGet(
            string name,
            string text,
            string? field = null,
            string? fields = null,
            int? count = null,
            int? offset = null,
            CancellationToken cancellationToken = default)
        {
            // Defaults: field becomes "*", and count and offset become 0. fields is split on
            // commas and trimmed, so "title, body" gives ["title","body"] with IsShort false, and
            // "a,,b" keeps an empty middle entry. Without fields, Fields stays null and IsShort is
            // true.
            var request = new SearchDocumentRequest
            {
                Query = text,
                Field = field ?? "*",
                Fields = string.IsNullOrEmpty(fields)
                    ? null
                    : fields.Split(',').Select(x => x.Trim()).ToList(),
                Count = count ?? 0,
                Offset = offset ?? 0,
                IsShort = string.IsNullOrEmpty(fields)
            };
            var result = await _coordinator.SearchAsync(name, request, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        [HttpPost("documents/get")]
        public async Task<IActionResult> GetDocuments(string name, [FromBody] ClusterGetDocumentsRequest request, CancellationToken cancellationToken)
        {
            var result = await _coordinator.GetDocumentsAsync(name, request, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        private static IActionResult ToResult(ClusterSearchResponse response)
        {
            // The coordinator's JSON is written verbatim with its own status code, so error bodies
            // and codes chosen by the coordinator reach the client without re-serialization.
            return new ContentResult
            {
                Content = response.Json,
                ContentType = "application/json",
                StatusCode = response.StatusCode
            };
        }
    }
}
