namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>External source of an import file.</summary>
    public enum ImportSource
    {
        /// <summary>
        /// AUTO leaves detection of the source to the importer.
        /// </summary>
        AUTO,
        CONFLUENCE,
        NOTION,
        GENERIC,
    }
}
