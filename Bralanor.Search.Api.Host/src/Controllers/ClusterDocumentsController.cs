/*
 * Accepts document writes and deletions for a cluster index and hands them to
 * IClusterWriteCoordinator. The controller only checks that clustering is enabled (404 otherwise)
 * and that the body holds a list, then maps the write result to an HTTP status.
 */
using Bralanor.Search.Api.Host.Cluster;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Cluster.Shards;
using Microsoft.AspNetCore.Mvc;

namespace Bralanor.Search.Api.Host.Controllers
{
    [ApiController]
    [Route("api/v1/cluster/indexes/{name}/documents")]
    public sealed class ClusterDocumentsController : ControllerBase
    {
        private readonly ClusterSettings _settings;
        private readonly IClusterWriteCoordinator _coordinator;

        public ClusterDocumentsController(ClusterSettings settings, IClusterWriteCoordinator coordinator)
        {
            _settings = settings;
            _coordinator = coordinator;
        }

        [HttpPost]
        public async Task<IActionResult> Index(string name, [FromBody] ClusterDocumentsRequest request, CancellationToken cancellationToken)
        {
            if (_settings.Enabled == false) return NotFound();
            // No body, or a body without Items, is 400; an empty list is still passed on to the
            // coordinator.
            if (request?.Items is null) return BadRequest();
            var result = await _coordinator.IndexAsync(name, request.Items, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        [HttpPost("delete")]
        public async Task<IActionResult> Delete(string name, [FromBody] ClusterDeleteDocumentsRequest request, CancellationToken cancellationToken)
        {
            if (_settings.Enabled == false) return NotFound();
            if (request?.Ids is null) return BadRequest();
            var result = await _coordinator.DeleteAsync(name, request.Ids, cancellationToken).ConfigureAwait(false);
            return ToResult(result);
        }

        private IActionResult ToResult(ClusterWriteResult result)
        {
            // Success is 200, an unavailable target shard is 503, and any other failure is 409,
            // always with the result as body.
            if (result.Success) return Ok(result);
            if (result.ShardUnavailable) return StatusCode(503, result);
            return Conflict(result);
        }
    }
}
