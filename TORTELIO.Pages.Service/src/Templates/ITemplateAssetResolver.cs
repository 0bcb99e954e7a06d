/*
 * Declares two synchronous mappings from an originalPath string, one to a card image DTO and one
 * to a responsive preview image DTO.
 */
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Service.Templates
{
    public interface ITemplateAssetResolver
    {
        TemplateCardImageDto ResolveCardImage(string originalPath);

        TemplateResponsiveImageDto ResolvePreviewImage(string originalPath);
    }
}
