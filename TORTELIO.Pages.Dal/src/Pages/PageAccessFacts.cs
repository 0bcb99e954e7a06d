/*
 * Init-only setters fix the values after construction; the object carries existence flags and raw
 * role and access strings for one page, and leaves their meaning to the caller.
 */
using System;

namespace TORTELIO.Pages.Dal.Pages
{
    /// <summary>
    /// Raw authorization facts for one page.
    /// </summary>
    public sealed class PageAccessFacts
    {
        public bool PageExists { get; init; }
        public bool UserExists { get; init; }
        public string WorkspaceRole { get; init; }
        public string PageRole { get; init; }
        public Guid? ArchiveScopeId { get; init; }
        public string ArchivedAccess { get; init; }
    }
}
