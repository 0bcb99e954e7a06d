/*
 * Mutable row for one page template, linked to its category by CategoryId. Unlike
 * FormTemplateEntity, it keeps a PreviewHtml string instead of a JObject preview configuration. It
 * holds the page payload and its localized labels as two separate JObject trees.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Registered page template. Localized labels live in PagePayloadI18n.
    /// </summary>
    public sealed class PageTemplateEntity
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public Guid CategoryId { get; set; }
        public JObject TitleI18n { get; set; }
        public JObject SummaryI18n { get; set; }
        public string CardImageUrl { get; set; }
        public string PreviewHtml { get; set; }
        public JObject PagePayload { get; set; }
        public JObject PagePayloadI18n { get; set; }
        public int SortOrder { get; set; }
        public bool IsFeatured { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
