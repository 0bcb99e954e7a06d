/*
 * Declares the same browse-and-instantiate shape as IFormTemplateService, but for page templates.
 * The list call returns the same TemplatePageDto<FormTemplateListItemDto> type, while detail and
 * instantiation use their own page-template types.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Service.Templates
{
    public interface IPageTemplateService
    {
        Task<ItemsDto<TemplateCategoryDto>> GetCategoriesAsync(
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// limit and offset are nullable and come in that order.
        /// </summary>
        Task<TemplatePageDto<FormTemplateListItemDto>> GetTemplatesAsync(
            string category,
            string query,
            int? limit,
            int? offset,
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<PageTemplateDetailDto> GetTemplateAsync(
            Guid templateId,
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The only call here that takes a userId, together with a PageTemplateInstantiateRequest.
        /// </summary>
        Task<PageTemplateInstantiateResponse> InstantiateAsync(
            Guid templateId,
            PageTemplateInstantiateRequest request,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
