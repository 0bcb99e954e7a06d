namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer
{
    /// <summary>
    /// Login cookie settings of one tenant of the export source.
    /// </summary>
    public class TenantCookieSettings
    {
        /// <summary>
        /// Minutes a login cookie lives; 0 means no limit.
        /// </summary>
        public int LifeTime { get; set; }
    }
}
