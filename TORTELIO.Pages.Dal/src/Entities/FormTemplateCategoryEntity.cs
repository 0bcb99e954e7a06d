/*
 * Mutable row for one form template category: a slug, a localized title and description held as
 * Newtonsoft JObject values, a sort position, an active flag and timestamps.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    public sealed class FormTemplateCategoryEntity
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
