/*
 * Serves the form template catalogue under v1/forms/templates: categories, a filtered and paged
 * list, a single template, and creating a form from a template. Each read action first resolves a
 * language through SettingsLanguageResolver from the optional lang query value and the current
 * HttpContext. It then passes both that resolved language and the raw Accept-Language header to
 * IFormTemplateService. Instantiate resolves a language only when the request body leaves Lang
 * blank, and it passes CurrentUser.Id as the creating user.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Api.Host.Controllers;

[RequireUserRole]
[Route("v1/forms/templates")]
public sealed class FormTemplatesController : PagesControllerBase
{
    private readonly IFormTemplateService _templates;
    private readonly SettingsLanguageResolver _language;

    /// <summary>
    /// Shared text for the UnexpectedApiError attributes; it must be a const to be used as an
    /// attribute argument.
    /// </summary>
    private const string InternalError = "An error occurred while processing the request.";

    public FormTemplatesController(
        IFormTemplateService templates,
        SettingsLanguageResolver language)
    {
        _templates = templates;
        _language = language;
    }

    [HttpGet("categories")]
    [UnexpectedApiError(InternalError, "ERR_FORM_TPL_CAT")]
    public async Task<IActionResult> Categories(
        string? lang = null,
        [FromHeader(Name = "Accept-Language")] string? acceptLanguage = null,
        CancellationToken cancellationToken = default)
    {
        // The lang query value goes to the resolver with the request context and is not used
        // directly; the raw header is still forwarded separately in the next call.
        var resolved = await _language.ResolveAsync(lang, HttpContext, cancellationToken)
            .ConfigureAwait(false);
        var categories = await _templates
            .GetCategoriesAsync(resolved, acceptLanguage, cancellationToken)
            .ConfigureAwait(false);

        return Ok(categories);
    }

    [HttpGet]
    [UnexpectedApiError(InternalError, "ERR_FORM_TPL_LIST")]
    public async Task<IActionResult> List(
        string? category = null,
        string? q = null,
        int? limit = null,
        int? offset = null,
        string? lang = null,
        [FromHeader(Name = "Accept-Language")] string? acceptLanguage = null,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _language.ResolveAsync(lang, HttpContext, cancellationToken)
            .ConfigureAwait(false);
        var page = await _templates.GetTemplatesAsync(category, q, limit, offset, resolved,
                acceptLanguage, cancellationToken)
            .ConfigureAwait(false);

        return Ok(page);
    }

    /// <summary>
    /// Get and Instantiate have no UnexpectedApiError attribute, unlike the two actions above.
    /// </summary>
    [HttpGet("{templateId}")]
    public async Task<IActionResult> Get(
        System.Guid templateId,
        string? lang = null,
        [FromHeader(Name = "Accept-Language")] string? acceptLanguage = null,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _language.ResolveAsync(lang, HttpContext, cancellationToken)
            .ConfigureAwait(false);
        var detail = await _templates.GetTemplateAsync(templateId, resolved, acceptLanguage,
                cancellationToken)
            .ConfigureAwait(false);

        return Ok(detail);
    }

    [HttpPost("{templateId}/instantiate")]
    public async Task<IActionResult> Instantiate(
        System.Guid templateId,
        [FromBody] FormTemplateInstantiateRequest request,
        CancellationToken cancellationToken)
    {
        // Only a blank Lang is filled in, using the resolver overload that takes no explicit
        // value; a Lang supplied by the caller is kept. The request object is changed in place
        // before it is passed on.
        if (request != null && string.IsNullOrWhiteSpace(request.Lang)) {
            request.Lang = await _language.ResolveAsync(HttpContext, cancellationToken)
                .ConfigureAwait(false);
        }

        // The null-forgiving operator only affects compiler warnings, so a request with no body
        // still reaches the service as null.
        var response = await _templates
            .InstantiateAsync(templateId, request!, CurrentUser.Id, cancellationToken)
            .ConfigureAwait(false);

        // Replies 201 Created with the service response as the body and sets no Location header.
        return StatusCode(StatusCodes.Status201Created, response);
    }
}
