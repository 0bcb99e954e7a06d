/*
 * Mutable row for one catalog form template, linked to its category by CategoryId. Localized title
 * and summary, the preview UI configuration, the form payload and its localized form are each kept
 * as a JObject tree, beside a sort position and featured and active flags.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Form template row for public template browsing.
    /// </summary>
    public sealed class FormTemplateEntity
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public Guid CategoryId { get; set; }
        public JObject TitleI18n { get; set; }
        public JObject SummaryI18n { get; set; }
        public string CardImageUrl { get; set; }
        public JObject PreviewUiConfig { get; set; }
        public JObject FormPayload { get; set; }
        public JObject FormPayloadI18n { get; set; }
        public int SortOrder { get; set; }
        public bool IsFeatured { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
