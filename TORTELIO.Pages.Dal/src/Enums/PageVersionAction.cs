namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>
    /// Page version action names.
    /// </summary>
    public enum PageVersionAction
    {
        /// <summary>
        /// Stored by name in PageVersionEntity.ActionType.
        /// </summary>
        SAVE,
        ARCHIVE,
        ARCHIVE_CASCADE,
        UNARCHIVE,
        UNARCHIVE_CASCADE,
        RESTORE,
        COPY,
        SYSTEM
    }
}
