namespace TORTELIO.Storage.Server.Common.Helpers
{
    public static class UrlsHelper
    {
        /// <summary>
        /// Address of a user's avatar on the API host; relative when no site address is given.
        /// </summary>
        public static string GetAvatarUrl(long userId, string siteUrl = null)
        {
            return $"{siteUrl?.TrimEnd('/')}/api/v2/Profile/GetAvatar?id={userId}";
        }
    }
}
