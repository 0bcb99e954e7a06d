namespace TORTELIO.Storage.Server.Services.Auth.Etd
{
    /// <summary>
    /// OAuth 2.0 sign-in: builds the request URL, exchanges the code for a token and reads user
    /// info.
    /// </summary>
    public interface IAuth20Service
    {
        string GetLogoutUrl();

        OAuthUserInfo GetUserInfoFromToken(string token);

        OAuthAccessToken GetAccessToken(string code, string state);

        OAuthUserInfo GetUserInfo(string oauthToken);

        /// <summary>
        /// referer is optional and may be carried through to the redirect; the state sent in the
        /// request URL is kept for deviceUid, the device the sign-in is started on.
        /// </summary>
        string GetRequestUrl(string referer = null, string deviceUid = null);

        /// <summary>
        /// state must match the value sent in the request URL for the same deviceUid for the code
        /// exchange to be accepted.
        /// </summary>
        OAuthAuthResponse GetAuthResult(string code, string deviceUid, string accessToken, string state, string ip);

        OAuthAuthResponse Auth(string deviceUid, string accessToken, string ip);
    }
}
