namespace TORTELIO.Storage.Server.Dal.Licenses
{
    /// <summary>
    /// State of a licence; stored as its number.
    /// </summary>
    public enum LicenseStatus
    {
        Disabled = 0,
        Activated = 1,
    }
}
