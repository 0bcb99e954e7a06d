/*
 * Exposes internal cluster HTTP endpoints for shard work. Write, replicate and recover pass the
 * body to the replication service and return its result object with 200. Search and get call the
 * synchronous search service, whose ready-made JSON text is sent back unchanged.
 */
using Bralanor.Search.Api.Host.Cluster;
using Bralanor.Search.Api.Host.Cluster.Entities;
using Bralanor.Search.Api.Host.Cluster.Shards;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Api.Host.Controllers;

[ApiController]
[Route("api/v1/cluster/internal/shard")]
[ApiExplorerSettings(IgnoreApi = true)]
[ClusterInternal]
public sealed class ClusterShardController : ControllerBase
{
    private readonly IShardReplicationService _replication;
    private readonly IShardSearchService _search;

    public ClusterShardController(IShardReplicationService replication, IShardSearchService search)
    {
        _replication = replication;
        _search = search;
    }

    [HttpPost("write")]
    public async Task<IActionResult> Write([FromBody] ShardWriteRequest request, CancellationToken cancellationToken)
    {
        // A missing body binds to null and gets 400 before any service call.
        if (request == null)
            return BadRequest();

        // The result object is returned as-is and the MVC output formatter serializes it.
        var result = await _replication.WriteAsync(request, cancellationToken).ConfigureAwait(false);
        return Ok(result);
    }

    [HttpPost("replicate")]
    public async Task<IActionResult> Replicate([FromBody] ReplicateRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            return BadRequest();

        var response = await _replication.HandleReplicateAsync(request, cancellationToken).ConfigureAwait(false);
        return Ok(response);
    }

    [HttpPost("recover")]
    public async Task<IActionResult> Recover([FromBody] RecoveryRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            return BadRequest();

        var response = await _replication.HandleRecoveryAsync(request, cancellationToken).ConfigureAwait(false);
        return Ok(response);
    }

    [HttpPost("search")]
    public IActionResult Search([FromBody] ShardSearchRequest request)
    {
        if (request == null)
            return BadRequest();

        // The search service returns JSON text already, so ToJson sends it unchanged with a JSON
        // content type instead of encoding it again.
        return ToJson(_search.Search(request));
    }

    [HttpPost("get")]
    public IActionResult Get([FromBody] ShardGetRequest request)
    {
        if (request == null)
            return BadRequest();

        return ToJson(_search.Get(request));
    }

    private IActionResult ToJson(string json)
    {
        // A null result from the search service becomes 503 rather than an empty 200.
        if (json == null)
            return StatusCode(StatusCodes.Status503ServiceUnavailable);

        return Content(json, "application/json");
    }
}
