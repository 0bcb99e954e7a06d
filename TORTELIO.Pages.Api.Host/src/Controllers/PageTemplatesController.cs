/*
 * Serves the template gallery under v1/pages/templates: the category list, a filtered template
 * list, one template's full data, and creating a page from a template. Each read action first
 * resolves a language through SettingsLanguageResolver from the lang query value and the HTTP
 * context. It then passes that language with the raw Accept-Language header to
 * IPageTemplateService and returns the result with 200. The class derives from PagesControllerBase
 * rather than RateLimitedControllerBase and makes no rate-limit check. Instantiate resolves a
 * language only when the request leaves Lang blank, and answers 201.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    [RequireUserRole]
    [Route("v1/pages/templates")]
    public sealed class PageTemplatesController : PagesControllerBase {
        /// <summary>
        /// Message shared by the UnexpectedApiError attributes on Categories and List. Get and
        /// Instantiate carry no such attribute.
        /// </summary>
        private const string InternalError = "An error occurred while processing the request.";

        readonly IPageTemplateService _templates;
        readonly SettingsLanguageResolver _language;

        /// <summary>
        /// Конструктор контроллера
        /// </summary>
        public PageTemplatesController (IPageTemplateService templates, SettingsLanguageResolver language)
        {
            // Dependencies are stored as given. No rate limiter is taken.
            _templates = templates;
            _language = language;
        }

        /// Список категорий для галереи шаблонов. Параметры: lang и заголовок Accept-Language
        [HttpGet("categories")]
        [UnexpectedApiError(InternalError, "ERR_TPL_CAT")]
        public async Task<IActionResult> Categories (
            string? lang = null,
            [FromHeader (Name = "Accept-Language")] string? acceptLanguage = null,
            CancellationToken cancellationToken = default)
        {
            // The lang query value and the HTTP context go to the resolver, while the
            // Accept-Language header is passed separately to the service, so the two may differ.
            var language = await _language.ResolveAsync (lang, HttpContext, cancellationToken).ConfigureAwait (false);
            var data = await _templates.GetCategoriesAsync (language, acceptLanguage, cancellationToken).ConfigureAwait (false);

            return Ok (data);
        }

        /// Список шаблонов с фильтрацией по категории и поиску, и параметрами: category, q, limit, offset, lang
        [HttpGet]
        [UnexpectedApiError(InternalError, "ERR_TPL_LIST")]
        public async Task<IActionResult> List (
            string? category = null,
            string? q = null,
            int? limit = null,
            int? offset = null,
            string? lang = null,
            [FromHeader (Name = "Accept-Language")] string? acceptLanguage = null,
            CancellationToken cancellationToken = default)
        {
            var language = await _language.ResolveAsync (lang, HttpContext, cancellationToken).ConfigureAwait (false);
            // Every filter and paging value may be null and is passed as received. No default
            // limit or offset is applied in this controller.
            var data = await _templates.GetTemplatesAsync (category, q, limit, offset, language, acceptLanguage, cancellationToken).ConfigureAwait (false);

            return Ok (data);
        }

        /// Полные данные шаблона для раскрытия галереи и параметр lang при необходимости
        [HttpGet("{templateId:guid}")]
        public async Task<IActionResult> Get (
            Guid templateId,
            string? lang = null,
            [FromHeader (Name = "Accept-Language")] string? acceptLanguage = null,
            CancellationToken cancellationToken = default)
        {
            var language = await _language.ResolveAsync (lang, HttpContext, cancellationToken).ConfigureAwait (false);
            // Same language handling as Categories, applied to a single template chosen by the
            // route id.
            var data = await _templates.GetTemplateAsync (templateId, language, acceptLanguage, cancellationToken).ConfigureAwait (false);

            return Ok (data);
        }

        /// Создать страницу из шаблона
        [HttpPost("{templateId:guid}/instantiate")]
        public async Task<IActionResult> Instantiate (Guid templateId, [FromBody] PageTemplateInstantiateRequest? request, CancellationToken cancellationToken)
        {
            // A null, empty or whitespace Lang is filled from the HTTP context by writing into the
            // bound request object. A null request skips this step and reaches the service as
            // null.
            if (request is not null && string.IsNullOrWhiteSpace (request.Lang))
                request.Lang = await _language.ResolveAsync (HttpContext, cancellationToken).ConfigureAwait (false);

            // The template id, the possibly updated request and the current user's id all go to
            // the service, which returns the data sent back to the client.
            var data = await _templates.InstantiateAsync (templateId, request, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            // Replies 201 with the service result as the body.
            return StatusCode (StatusCodes.Status201Created, data);
        }
    }
}
