namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>
    /// Internal diagnostic source for include-archive search.
    /// </summary>
    public enum SearchArchiveSource
    {
        /// <summary>
        /// Marks whether an archive hit came from the workspace or was shared.
        /// </summary>
        WORKSPACE,
        SHARED
    }
}
