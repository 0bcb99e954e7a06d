/*
 * Declares form template browsing and use: categories, a filtered and paged template list, and one
 * template's detail, each taking lang and acceptLanguage strings. Instantiation takes a request
 * and a userId but no language arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Service.Templates
{
    public interface IFormTemplateService
    {
        /// <summary>
        /// Returns an ItemsDto of TemplateCategoryDto, the same type IPageTemplateService returns
        /// for categories.
        /// </summary>
        Task<ItemsDto<TemplateCategoryDto>> GetCategoriesAsync(
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// limit and offset are nullable and come in that order, so paging can be left unset.
        /// </summary>
        Task<TemplatePageDto<FormTemplateListItemDto>> GetTemplatesAsync(
            string category,
            string query,
            int? limit,
            int? offset,
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<FormTemplateDetailDto> GetTemplateAsync(
            Guid templateId,
            string lang,
            string acceptLanguage,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The only call here that takes a userId.
        /// </summary>
        Task<FormTemplateInstantiateResponse> InstantiateAsync(
            Guid templateId,
            FormTemplateInstantiateRequest request,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
