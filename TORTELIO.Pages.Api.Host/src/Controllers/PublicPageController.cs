/*
 * Returns a published page looked up by an id or short URL, passing an optional pin straight to
 * the page service. A PagesApiException becomes its own status and code; any other error except
 * cancellation is logged and answered with a generic 500.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Api.Host.Controllers;

[Route("v1/public/pages")]
public sealed class PublicPageController : PagesControllerBase
{
    private readonly IPublicPageService _pages;
    private readonly ILogger<PublicPageController> _logger;

    public PublicPageController (IPublicPageService pages, ILogger<PublicPageController> logger)
    {
        _pages = pages;
        _logger = logger;
    }

    [HttpGet ("{pageIdOrShortUrl}")]
    public async Task<IActionResult> Get (string pageIdOrShortUrl, string? pin = null, CancellationToken cancellationToken = default)
    {
        try {
            // When the query string omits pin, null is passed through unchanged.
            var page = await _pages.GetAsync (pageIdOrShortUrl, pin, cancellationToken).ConfigureAwait (false);
            return Ok (page);
        } catch (PagesApiException ex) {
            return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Cancellation is excluded by the filter and propagates instead of producing a 500.
            _logger.LogError (ex, "Не удалось открыть опубликованную страницу");
            return StatusCode (500, new ApiErrorResponse ("An error occurred while processing the request.", "ERR102"));
        }
    }
}
