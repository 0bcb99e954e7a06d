/*
 * Mutable row for one form: identity, owner, parent and workspace links, JSON configuration
 * strings, publication and soft-delete state, and submission rules. Nullable fields such as Order,
 * IsPublic and SubmitCount stay null until set.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Form aggregate row.
    /// </summary>
    public sealed class FormEntity
    {
        public Guid Id { get; set; }
        public long? UserId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// EditorConfig and UiConfig are raw strings rather than JObject; PagesJson.ParseObject can
        /// turn such text into an object.
        /// </summary>
        public string EditorConfig { get; set; }
        public string UiConfig { get; set; }
        public int? Order { get; set; }
        public string Icon { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? WorkspaceId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? PublishedAt { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public bool? IsPublic { get; set; }
        public int? SubmitCount { get; set; }
        public bool TimeLimitEnabled { get; set; }
        /// <summary>
        /// TimeLimitSeconds is a nullable count of seconds, set apart from the TimeLimitEnabled
        /// flag; this class does not tie the two together.
        /// </summary>
        public int? TimeLimitSeconds { get; set; }
        public string PublicLang { get; set; }
        public bool AuthRequired { get; set; }
        public bool SingleSubmissionOnly { get; set; }
        public string PublicToken { get; set; }
    }
}
