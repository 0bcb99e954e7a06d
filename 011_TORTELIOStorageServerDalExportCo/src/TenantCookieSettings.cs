namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer
{
    /// <summary>
    /// Login cookie settings of one tenant of the export source.
    /// </summary>
    public class TenantCookieSettings
    {
    }
}
