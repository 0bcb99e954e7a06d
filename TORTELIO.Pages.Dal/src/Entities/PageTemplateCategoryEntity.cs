/*
 * Mutable row for one page template category, with the same shape as FormTemplateCategoryEntity: a
 * slug, a JObject localized title and description, a sort order, an active flag and timestamps.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    public sealed class PageTemplateCategoryEntity
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public JObject TitleI18n { get; set; }
        public JObject DescriptionI18n { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
