/*
 * Accepts page uploads under v1/migration and passes them to IPageImportService, which returns a
 * job id or batch id that the caller can later look up through the Job and Batch actions. The
 * three upload actions check the rate limiter first, then reject missing or zero-length files with
 * ERR36 before calling the service. Upload turns each IFormFile into an ImportUpload that holds
 * the file's metadata and a delegate for opening its content. The two lookup actions skip the
 * rate-limit check and pass CurrentUser.Id along with the id they receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Imports;

namespace TORTELIO.Pages.Api.Host.Controllers;

[RequireUserRole]
[Route("v1/migration")]
public sealed class ImportController : RateLimitedControllerBase
{
    private readonly IPageImportService _imports;

    public ImportController(IRateLimiter rateLimiter, IPageImportService imports) : base(rateLimiter)
    {
        _imports = imports;
    }

    [HttpPost("pages/import")]
    [DisableRequestSizeLimit]
    [UnexpectedApiError("Upload failed", "ERR_IMPORT")]
    public async Task<IActionResult> Import(IFormFile file, [FromQuery] Guid workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        // A file that is present but has zero bytes is rejected the same way as a missing file.
        if (file == null || file.Length == 0) {
            return BadRequest(new ApiErrorResponse("File is empty", "ERR36"));
        }

        var jobId = await _imports.StartFileImportAsync(Upload(file), workspaceId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(new { jobId });
    }

    [HttpPost("pages/import-zip")]
    [DisableRequestSizeLimit]
    [UnexpectedApiError("Upload failed", "ERR_IMPORT")]
    public async Task<IActionResult> ImportZip(IFormFile file, [FromQuery] Guid workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        if (file == null || file.Length == 0) {
            return BadRequest(new ApiErrorResponse("File is empty", "ERR36"));
        }

        var jobId = await _imports.StartZipImportAsync(Upload(file), workspaceId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(new { jobId });
    }

    [HttpPost("pages/import-batch")]
    [DisableRequestSizeLimit]
    [UnexpectedApiError("Upload failed", "ERR_IMPORT")]
    public async Task<IActionResult> ImportBatch(List<IFormFile> files, [FromQuery] Guid workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        // A single null or empty entry rejects the whole batch. For example, three files where the
        // second has length 0 produce ERR36, and none of them are passed on.
        if (files == null || files.Count == 0 || files.Any(f => f == null || f.Length == 0)) {
            return BadRequest(new ApiErrorResponse("File is empty", "ERR36"));
        }

        // Select(Upload) converts each file in order, and ToList builds the full list before the
        // service sees it.
        var batchId = await _imports.StartBatchImportAsync(files.Select(Upload).ToList(), workspaceId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(new { batchId });
    }

    /// <summary>
    /// The :guid constraint means a jobId that is not a GUID does not match this route at all,
    /// while batch ids below are free-form strings.
    /// </summary>
    [HttpGet("import-jobs/{jobId:guid}")]
    [UnexpectedApiError("Failed to load import job", "ERR_IMPORT")]
    public async Task<IActionResult> Job(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await _imports.GetJobAsync(jobId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(job);
    }

    [HttpGet("import-batches/{batchId}")]
    [UnexpectedApiError("Failed to load import batch", "ERR_IMPORT")]
    public async Task<IActionResult> Batch(string batchId, CancellationToken cancellationToken)
    {
        var batch = await _imports.GetBatchAsync(batchId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(batch);
    }

    private static ImportUpload Upload(IFormFile file)
    {
        // Open is bound to the OpenReadStream method group, so no stream is opened here; each call
        // of the delegate by its consumer opens a read stream on the uploaded file.
        return new ImportUpload {
            Open = file.OpenReadStream,
            Length = file.Length,
            FileName = file.FileName,
            ContentType = file.ContentType
        };
    }
}
