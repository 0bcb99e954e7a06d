/*
 * Mutable row for one workspace. Metadata stays a raw string while Customization is a parsed
 * JObject, and Name's default! initializer still leaves it null until set.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Workspace row.
    /// </summary>
    public sealed class WorkspaceEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = default!;
        public string AvatarUrl { get; set; }
        public string Icon { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string Metadata { get; set; }
        public JObject Customization { get; set; }
        public bool IsPublic { get; set; }
    }
}
